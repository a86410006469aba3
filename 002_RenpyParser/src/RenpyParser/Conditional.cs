/*
 * One branch of an if/elif/else chain: Tag names a condition that Prime resolves through the
 * script into a Func<bool>, and IsTrue then evaluates it. If, ElseIf and Else differ only in their
 * constructors, with Else using RenpyScript.TRUE as its tag.
 */
using System;

namespace RenpyParser
{
    [Serializable]
    class Conditional :
        IterableContainer,
        IConditional
    {
        public Conditional()
        {
            InitializeContainer();
        }

        Conditional(string label, RenpyBlock parent = null)
            : this()
        {
            Tag = label;
            Parent = parent;
        }

        public string Tag { get; }
        public Func<bool> Condition { get => condition; set => condition = value; }
        public bool IsTrue => Condition.Invoke();

        /// <summary>
        /// A branch is valid only after Prime has resolved its condition; an unresolved branch logs
        /// its tag.
        /// </summary>
        public override bool IsValid()
        {
            if (Condition == null)
            {
                RenpyScript.Logger.Log(Tag);
            }
            return Condition != null;
        }

        /// <summary>
        /// The condition is resolved before the children are primed.
        /// </summary>
        public override void Prime()
        {
            Condition = RenpyScript.GetCondition(Tag);
            RenpyScript.Logger.Log(Condition);
            base.Prime();
        }

        /// <summary>
        /// NonSerialized keeps the delegate out of serialization, so after deserialization it is
        /// null until Prime runs again.
        /// </summary>
        [NonSerialized]
        Func<bool> condition = null;

        [Serializable]
        public class If : Conditional
        {
            public If(string label, RenpyBlock parent = null) : base(label, parent)
            {
            }
        }

        [Serializable]
        public class ElseIf : Conditional
        {
            public ElseIf(string label, RenpyBlock parent = null) : base(label, parent)
            {
            }
        }

        [Serializable]
        public class Else : Conditional
        {
            public Else(RenpyBlock parent = null) : base(RenpyScript.TRUE, parent)
            {
            }
        }
    }
}
