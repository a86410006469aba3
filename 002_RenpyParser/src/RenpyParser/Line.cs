/*
 * Base for every parsed script line; IsValid returns false by default, so a subclass that does not
 * override it fails Validate with an exception naming its ToString text.
 */
using System;

namespace RenpyParser
{
    [Serializable]
    public class Line
    {
        public virtual bool IsValid()
        {
            return false;
        }

        public virtual void Validate()
        {
            if (!IsValid())
            {
                throw new Exception("Invalid '" + ToString() + "'!");
            }
        }
        /// <summary>
        /// progresses this line, must be called before serializing the next line
        /// </summary>
        public virtual bool SerialiseNextLine() {
            // The default line has nothing to advance and reports true at once.
            return true;
        }
    }
}
