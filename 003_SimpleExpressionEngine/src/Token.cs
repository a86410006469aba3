/*
 * Token kinds the tokenizer produces. True and false become Number tokens, so they have no kind of
 * their own.
 */
using System;

namespace SimpleExpressionEngine
{
    public enum Token
    {
        EOF,
        Add,
        Subtract,
        Multiply,
        Divide,
        OpenParens,
        CloseParens,
        Comma,
        Identifier,
        Number,
        Not,
        And,
        Or,
        Equal,
        NotEqual,
        Less,
        LessEqual,
        Greater,
        GreaterEqual,
        String,
        OpenBracket,
        CloseBracket,
        Dot,
        /// <summary>
        /// A lone '=' is used both for assignment and for named arguments. Its meaning comes from
        /// where the parser finds it.
        /// </summary>
        SingleEqual,
        AddEqual,
        SubEqual,
        MultEqual,
        If,
        Else,
        None,
    }
}
