/*
 * A lexer that reads characters from a TextReader and produces tokens on demand. tokens[0] is the
 * current token exposed through Token, Number and Identifier. NextToken advances either by lexing
 * again into that single item or by dropping it when LookAhead has buffered more. Each token is
 * lexed when it is requested, using the parameter-mode flag as it stands at that moment, so
 * changing the mode affects only tokens not yet lexed. _currentChar always holds the next unread
 * character, or '\0' at the end of input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SimpleExpressionEngine
{
    public class Tokenizer
    {
        /// <summary>
        /// One lexed token. Number matters for Number tokens, and Identifier holds either a name or
        /// the text of a string literal.
        /// </summary>
        public class TokenizerItem
        {
            public Token _currentToken;
            public float _number;
            public string _identifier;

            public Token Token
            {
                get
                {
                    return _currentToken;
                }
            }
            public float Number
            {
                get
                {
                    return _number;
                }
            }
            public string Identifier
            {
                get
                {
                    return _identifier;
                }
            }
        }

        TextReader _reader;
        char _currentChar;
        /// <summary>
        /// Set when the end of input or a '#' comment is reached. After that, every token is EOF
        /// and nothing more is read.
        /// </summary>
        bool eofReached;

        /// <summary>
        /// When this flag is off and the IsLocalBuild branch is not taken, a comma directly after
        /// digits is read as a decimal point. When it is on, such a comma ends the number.
        /// </summary>
        bool parsingParameters = false;

        /// <summary>
        /// The buffer of tokens: index 0 is the current token, and later entries exist only after
        /// LookAhead.
        /// </summary>
        List<TokenizerItem> tokens;

        public Tokenizer(TextReader reader)
        {
            tokens = new List<TokenizerItem>();
            _reader = reader;

            // NextChar primes _currentChar, and NextToken fills tokens[0], so Token is valid right
            // after construction.
            NextChar();
            NextToken();
        }

        public Token Token { get { return tokens[0]._currentToken; } }
        public float Number { get { return tokens[0]._number; } }
        public string Identifier { get { return tokens[0]._identifier; } }

        public void ParsingParameters(bool parsingParameters)
        {
            this.parsingParameters = parsingParameters;
        }

        private void NextChar()
        {
            int ch = _reader.Read();
            // Read returns -1 at the end of input, which is mapped to '\0'. Because the lexer
            // treats '\0' as the end, an actual NUL character in the input also ends it.
            _currentChar = ch >= 0 ? (char)(ushort)ch : '\0';
        }

        public bool EqualIgnoreCare(string a , string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public TokenizerItem LookAhead(int amount)
        {
            // Lexes tokens until index amount exists, then returns that token without consuming
            // it. The buffered tokens keep the mode that was in force when they were lexed.
            while(tokens.Count <= amount)
            {
                var newItem = new TokenizerItem();
                tokens.Add(newItem);
                CreateNewToken(ref newItem);
            }
            return tokens[amount];
        }

        public void NextToken()
        {
            // The list is empty only on the constructor's first call.
            if(tokens.Count == 0)
            {
                var newItem = new TokenizerItem();
                tokens.Add(newItem);
                CreateNewToken(ref newItem);
            }
            else if (tokens.Count == 1)
            {
                var firstItem = tokens[0];
                // The item is reused in place, and only the fields the new token sets are
                // overwritten. Identifier and Number may therefore still hold values from an
                // earlier token.
                CreateNewToken(ref firstItem);
            }
            else
            {
                // The buffered token becomes current without being lexed again.
                tokens.RemoveAt(0);
            }
        }

        public void CreateNewToken(ref TokenizerItem item)
        {
            while (eofReached)
            {
                item._currentToken = Token.EOF;
                return;
            }

            while (char.IsWhiteSpace(_currentChar)) NextChar();

            // '#' starts a comment that runs to the end of input, so the rest is skipped and
            // lexing ends.
            if (_currentChar == '#')
            {
                while (_currentChar != '\0')
                {
                    NextChar();
                }
                item._currentToken = Token.EOF;
                eofReached = true;
                return;
            }
            switch (_currentChar)
            {
                case '\0':
                    item._currentToken = Token.EOF;
                    eofReached = true;
                    break;
                case '+':
                    // Two-character operators are found by consuming the first character and then
                    // checking the next one: "+=" gives AddEqual and "+" alone gives Add.
                    NextChar();
                    if (_currentChar == '=')
                    {
                        NextChar();
                        item._currentToken = Token.AddEqual;
                    }
                    else
                        item._currentToken = Token.Add;
                    break;
                case '-':
                    NextChar();
                    if (_currentChar == '=')
                    {
                        NextChar();
                        item._currentToken = Token.SubEqual;
                    }
                    else
                        item._currentToken = Token.Subtract;
                    break;
                case '*':
                    NextChar();
                    if (_currentChar == '=')
                    {
                        NextChar();
                        item._currentToken = Token.MultEqual;
                    }
                    else
                        item._currentToken = Token.Multiply;
                    break;
                // There is no "/=" form, so "/=" lexes as Divide followed by SingleEqual.
                case '/':
                    NextChar();
                    item._currentToken = Token.Divide;
                    break;
                case '(':
                    NextChar();
                    item._currentToken = Token.OpenParens;
                    break;
                case ')':
                    NextChar();
                    item._currentToken = Token.CloseParens;
                    break;
                case '[':
                    NextChar();
                    item._currentToken = Token.OpenBracket;
                    break;
                case ']':
                    NextChar();
                    item._currentToken = Token.CloseBracket;
                    break;


                case ',':
                    NextChar();
                    item._currentToken = Token.Comma;
                    break;
                case '=':
                    NextChar();
                    if (_currentChar == '=')
                    {
                        NextChar();
                        item._currentToken = Token.Equal;
                    }
                    else
                        item._currentToken = Token.SingleEqual;
                    break;
                // '!' is valid only as part of "!=". Negation is written with the keyword "not".
                case '!':
                    NextChar();
                    if (_currentChar == '=')
                    {
                        NextChar();
                        item._currentToken = Token.NotEqual;
                    }
                    else
                        throw new Exception($"Found unsupported character '{_currentChar}' after '!'.");
                    break;
                case '<':
                    NextChar();
                    if (_currentChar == '=')
                    {
                        NextChar();
                        item._currentToken = Token.LessEqual;
                    }
                    else
                        item._currentToken = Token.Less;
                    break;
                case '>':
                    NextChar();
                    if (_currentChar == '=')
                    {
                        NextChar();
                        item._currentToken = Token.GreaterEqual;
                    }
                    else
                        item._currentToken = Token.Greater;
                    break;
                default:
                    // Parse String
                    if (_currentChar == '"' || _currentChar == '\'')
                    {
                        char tempChar = _currentChar;
                        NextChar();
                        StringBuilder stringBuilder = new StringBuilder();
                        while (_currentChar != tempChar && _currentChar != '\0')
                        {
                            // A backslash followed by n gives a newline. A backslash before any
                            // other character keeps that character as it is, so \" adds a quote
                            // and \\ adds one backslash.
                            if (_currentChar == '\\')
                            {
                                NextChar();
                                if (_currentChar == 'n')
                                {
                                    stringBuilder.Append('\n');
                                    NextChar();
                                    continue;
                                }
                            }
                            stringBuilder.Append(_currentChar);
                            NextChar();
                        }
                        // Skips the closing quote.
                        NextChar();
                        item._identifier = stringBuilder.ToString();
                        item._currentToken = Token.String;
                        return;
                    }

                    if (!LocalBuildVariables.IsLocalBuild && !parsingParameters)
                    {
                        // Parse Number
                        if (char.IsDigit(_currentChar) || _currentChar == '.' || _currentChar == ',')
                        {
                            StringBuilder stringBuilder = new StringBuilder();
                            bool foundPoint = false;
                            // Only one separator is accepted. "1.2.3" lexes as 1.2 and then .3,
                            // which is 0.3.
                            while (char.IsDigit(_currentChar) || (!foundPoint && (_currentChar == '.' || _currentChar == ',')))
                            {
                                if(_currentChar == ',')
                                {
                                    stringBuilder.Append('.');
                                }
                                else
                                {
                                    stringBuilder.Append(_currentChar);
                                }
                                foundPoint = foundPoint || _currentChar == '.' || _currentChar == ',';
                                NextChar();
                            }
                            string numberOrPoint = stringBuilder.ToString();
                            // A lone separator is not a number and becomes Dot, which is how
                            // member access such as a.b is lexed.
                            if (numberOrPoint == "." || numberOrPoint == ",")
                            {
                                item._currentToken = Token.Dot;
                            }
                            else
                            {
                                // Invariant culture keeps '.' as the decimal point on any machine.
                                // A trailing point, as in "5.", parses as 5.
                                item._number = float.Parse(numberOrPoint, CultureInfo.InvariantCulture);
                                item._currentToken = Token.Number;
                            }
                            return;
                        }
                    }
                    else
                    {
                        // Parse Number
                        if (char.IsDigit(_currentChar) || _currentChar == '.' )
                        {
                            StringBuilder stringBuilder = new StringBuilder();
                            bool foundPoint = false;
                            while (char.IsDigit(_currentChar) || (!foundPoint && (_currentChar == '.')))
                            {
                                stringBuilder.Append(_currentChar);
                                foundPoint = foundPoint || _currentChar == '.';
                                NextChar();
                            }
                            string numberOrPoint = stringBuilder.ToString();
                            if (numberOrPoint == ".")
                            {
                                item._currentToken = Token.Dot;
                            }
                            else
                            {
                                item._number = float.Parse(numberOrPoint, CultureInfo.InvariantCulture);
                                item._currentToken = Token.Number;
                            }
                            return;
                        }
                    }
                    // Parse Identifier
                    if (char.IsLetter(_currentChar) || _currentChar == '_')
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        while (char.IsLetterOrDigit(_currentChar) || _currentChar == '_')
                        {
                            stringBuilder.Append(_currentChar);
                            NextChar();
                        }
                        item._identifier = stringBuilder.ToString();

                        // Keywords match without regard to case, so "TRUE" is also Number 1 and no
                        // variable can use these names in any casing.
                        if (EqualIgnoreCare(item._identifier, "true"))
                        {
                            item._number = 1f;
                            item._currentToken = Token.Number;
                            return;
                        }
                        if (EqualIgnoreCare(item._identifier, "false"))
                        {
                            item._number = 0f;
                            item._currentToken = Token.Number;
                            return;
                        }
                        if (EqualIgnoreCare(item._identifier, "none"))
                        {
                            item._number = 0f;
                            item._currentToken = Token.None;
                            return;
                        }
                        if (EqualIgnoreCare(item._identifier, "not"))
                        {
                            item._currentToken = Token.Not;
                            return;
                        }
                        if (EqualIgnoreCare(item._identifier, "and"))
                        {
                            item._currentToken = Token.And;
                            return;
                        }
                        if (EqualIgnoreCare(item._identifier, "or"))
                        {
                            item._currentToken = Token.Or;
                            return;
                        }
                        if (EqualIgnoreCare(item._identifier, "if"))
                        {
                            item._currentToken = Token.If;
                            return;
                        }
                        if (EqualIgnoreCare(item._identifier, "else"))
                        {
                            item._currentToken = Token.Else;
                            return;
                        }

                        item._currentToken = Token.Identifier;
                        return;
                    }
                    // Any other character, such as '@' or '{', throws a plain Exception rather
                    // than SyntaxException. Parser.Compile still wraps it.
                    throw new Exception($"Found unsupported character '{_currentChar}'.");
            }
        }
    }
}
