/*
 * A container base whose subclasses pick one child line to return from GetContent.
 */
using System;

namespace RenpyParser
{
    [Serializable]
    abstract class PickableContainer<T> :
        ChildContainer<T> where T : Line
    {
        public abstract T GetContent();
    }
}
