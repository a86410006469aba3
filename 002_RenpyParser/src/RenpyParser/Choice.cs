/*
 * A menu option whose position, text and optional tag are fixed after construction, while IsTrue
 * stays writable.
 */
namespace RenpyParser
{
    /// <summary>
    /// Choice class representing a node in the ast.
    /// 
    /// This contains both the choice
    /// index as well as the choice text
    /// </summary>
    public class Choice : IScriptLine
    {

        public Choice(int index, string text, bool is_true, string tag = null)
        {
            Index = index;
            // A null tag is stored as empty, so readers never see null here.
            this.Tag = tag ?? string.Empty;
            Text = text;
            IsTrue = is_true;
        }

        /// <summary>
        /// The index.
        /// </summary>
        public int Index
        {
            get;
            private set;
        }

        /// <summary>
        /// The tag if present.
        /// </summary>
        public string Tag
        {
            get;
            private set;
        }

        /// <summary>
        /// The text.
        /// </summary>
        public string Text
        {
            get;
            private set;
        }

        public bool IsTrue
        {
            get;
            set;
        }

        public override string ToString()
        {
            // Tag "a" and text "Yes" give "a: Yes"; with no tag only "Yes" is returned.
            return (string.IsNullOrEmpty(Tag) ? string.Empty : Tag + ": ") + Text;
        }
    }
}
