/*
 * A choice menu built from parsed lines. SetRawContents keeps a dialogue line as the menu prompt
 * and collects menu choices in order, ignoring any other line type. Prime increments the
 * script-wide menu count once per call and primes every choice.
 */
namespace RenpyParser
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    [Serializable]
    class RenpyMenu : PickableContainer<RenpyMenuChoice>
    {
        /// <summary>
        /// Null when the menu was created without a duration.
        /// </summary>
        public Nullable<int> Duration { get; }

        public RenpyDialogueLine dialogueLine;

        public RenpyMenu(RenpyBlock parent, Nullable<int> duration = null)
        {
            Parent = parent;
            Duration = duration;
            InitializeContainer();
        }

        public RenpyMenu(List<Line> lines, RenpyBlock parent, Nullable<int> duration = null) : this(parent, duration)
        {
            Contents = new List<RenpyMenuChoice>();
            SetRawContents(lines);
        }

        public void SetRawContents(List<Line> lines)
        {
            foreach (Line l in lines)
            {
                // When several dialogue lines appear, each one replaces the previous, so the last
                // one becomes the prompt.
                if (l is RenpyDialogueLine)
                {
                    dialogueLine = l as RenpyDialogueLine;
                }else
                if (l is RenpyMenuChoice)
                {
                    Contents.Add(l as RenpyMenuChoice);
                }
            }
        }

        public override RenpyMenuChoice GetContent()
        {
            // Always returns null, so no single choice is picked through this method.
            return null;
        }

        public string ToString()
        {
            // Example: choices with text IDs 3 and 7 give "MENU: 3" and "7" joined by
            // RenpyScript.COMMA.
            return "MENU: " + string.Join(RenpyScript.COMMA, Contents.Select(x => x.TextID).ToArray());
        }

        public void Prime()
        {
            // Counted before the choices are primed, and each call adds one again, so priming a
            // menu twice counts it twice.
            RenpyScript.NumberOfMenus++;
            foreach (RenpyMenuChoice choice in Contents)
            {
                choice.Prime();
            }
        }

        public override bool IsValid()
        {
            return true;
        }
    }
}
