/*
 * Exception for malformed expressions, carrying only a message.
 */
using System;

namespace SimpleExpressionEngine
{
    public class SyntaxException : Exception
    {
        public SyntaxException(string message) : base(message)
        {
        }
    }
}
