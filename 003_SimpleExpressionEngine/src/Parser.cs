/*
 * A recursive-descent parser that turns the tokenizer's stream into a tree of Node objects, with
 * one method for each precedence level from assignment down to literals. Each level calls the next
 * tighter level for its operands and loops while it sees its own operators, so chains of binary
 * operators group left to right. The parser only looks at the tokenizer's current token, plus one
 * look-ahead for named arguments, and calls NextToken to consume it. Every method must therefore
 * leave the tokenizer on the first token it did not use. The parser also switches the tokenizer's
 * parameter mode around argument lists, which changes how later commas after digits are lexed.
 * Compile runs the whole pipeline and hands the tree to a CompiledExpression.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;

namespace SimpleExpressionEngine
{
    public class Parser
    {
        /// <summary>
        /// The tokenizer's current token is the parser's only cursor, and all parse methods share
        /// it.
        /// </summary>
        private Tokenizer _tokenizer;
        public Parser(Tokenizer tokenizer)
        {
            _tokenizer = tokenizer;
        }

        /// <summary>
        /// Parses one statement and requires that all input is consumed. For "a = b = 1" the right
        /// side stops after b, because assignment is not nested, and the leftover '=' fails the
        /// check here.
        /// </summary>
        public Node ParseExpression()
        {
            var f = ParseStatement();
            if (_tokenizer.Token != Token.EOF)
            {
                throw new SyntaxException("Unexpected characters at end of expression");
            }
            return f;
        }

        private Node ParseStatement()
        {
            // The left side is parsed as an ordinary expression and is only checked for
            // assignability after an assignment operator is seen.
            var n = ParseExpressionRoot();
            if (_tokenizer.Token == Token.SingleEqual || _tokenizer.Token == Token.AddEqual || _tokenizer.Token == Token.SubEqual || _tokenizer.Token == Token.MultEqual)
            {
                // For plain '=', func stays null and the type stays Unknown, so the right side is
                // stored as it is. The compound forms rewrite "x += e" as x = x + e, reusing the
                // same left node as both the target and the left operand.
                System.Func<DataValue, DataValue, DataValue> func = null;
                InstructionType instructionType = InstructionType.Unknown;
                switch (_tokenizer.Token)
                {
                    case Token.AddEqual:
                        func = SimpleExpressionOperators.AddOp;
                        instructionType = InstructionType.Add;
                        break;
                    case Token.SubEqual:
                        func = SimpleExpressionOperators.SubstractOp;
                        instructionType = InstructionType.Substract;
                        break;
                    case Token.MultEqual:
                        func = SimpleExpressionOperators.MultiplyOp;
                        instructionType = InstructionType.Multiply;
                        break;
                }
                _tokenizer.NextToken();
                Node nFinalNode = ParseExpressionRoot();

                if (instructionType != InstructionType.Unknown)
                {
                    nFinalNode = new NodeBinary(n, nFinalNode, func, instructionType);
                }
                // Only a variable, an indexed element or an attribute can be assigned, so "f() =
                // 1" throws. "(x) = 1" passes because parentheses around one expression return the
                // inner node.
                if (n is NodeVariable)
                {
                    n = new NodeVariableAssign(n as NodeVariable, nFinalNode);
                }
                else if (n is NodeArrayAccess)
                {
                    n = new NodeArrayAccessAssign(n as NodeArrayAccess, nFinalNode);
                }
                else if (n is NodeClassAttribute)
                {
                    n = new NodeClassAttributeAssign(n as NodeClassAttribute, nFinalNode);
                }
                else
                {
                    throw new SyntaxException($"Unexpected L-Value of type {n.GetType()}");
                }

            }
            return n;
        }

        private Node ParseExpressionRoot()
        {
            return ParseConditional();
        }

        /// <summary>
        /// Handles the postfix conditional "value if condition else other". Both the condition and
        /// the else part come from ParseOr, so a second unparenthesised "if" is not absorbed here
        /// and ParseExpression rejects it.
        /// </summary>
        private Node ParseConditional()
        {
            var n = ParseOr();

            if (_tokenizer.Token == Token.If)
            {
                _tokenizer.NextToken();
                var condition = ParseOr();
                // Stays null when there is no else branch, and NodeConditional receives that null.
                Node falseOp = null;
                if (_tokenizer.Token == Token.Else)
                {
                    _tokenizer.NextToken();
                    falseOp = ParseOr();
                }

                // The arguments are the condition, then the value when true, then the value when
                // false.
                n = new NodeConditional(condition, n, falseOp);
            }

            return n;
        }

        /// <summary>
        /// "or" is the loosest binary operator, so "a or b and c" groups as a or (b and c).
        /// </summary>
        private Node ParseOr()
        {
            var n = ParseAnd();
            while (true)
            {
                System.Func<DataValue, DataValue, DataValue> func = null;
                InstructionType instructionType = InstructionType.Unknown;
                if (_tokenizer.Token == Token.Or)
                {
                    func = SimpleExpressionOperators.OrOp;
                    instructionType = InstructionType.Or;
                }
                if (func == null)
                {
                    return n;
                }
                _tokenizer.NextToken();
                Node n2 = ParseAnd();
                n = new NodeBinary(n, n2, func, instructionType);
            }
        }

        private Node ParseAnd()
        {
            Node node = ParseNot();
            while (true)
            {
                System.Func<DataValue, DataValue, DataValue> func = null;
                InstructionType instructionType = InstructionType.Unknown;
                if (_tokenizer.Token == Token.And)
                {
                    func = SimpleExpressionOperators.AndOp;
                    instructionType = InstructionType.And;
                }
                if (func == null)
                {
                    return node;
                }
                _tokenizer.NextToken();
                Node n2 = ParseNot();
                node = new NodeBinary(node, n2, func, instructionType);
            }
        }

        /// <summary>
        /// "not" binds looser than comparisons, so "not a == b" negates the whole comparison. The
        /// recursion allows "not not x".
        /// </summary>
        private Node ParseNot()
        {
            if (_tokenizer.Token == Token.Not)
            {
                _tokenizer.NextToken();
                return new NodeUnary(ParseNot(), new System.Func<DataValue, DataValue>(SimpleExpressionOperators.NotOp), InstructionType.Not);
            }
            return ParseComparison();
        }

        /// <summary>
        /// Comparisons chain left to right: "a &lt; b &lt; c" becomes (a &lt; b) &lt; c, which
        /// compares the first result as a value.
        /// </summary>
        private Node ParseComparison()
        {
            var n = ParseAddSubtract();
            while (true)
            {
                Func<DataValue, DataValue, DataValue> func = null;
                InstructionType instructionType = InstructionType.Unknown;
                if (_tokenizer.Token == Token.Equal)
                {
                    func = SimpleExpressionOperators.EqualOp;
                    instructionType = InstructionType.Equal;
                }
                else if (_tokenizer.Token == Token.NotEqual)
                {
                    func = SimpleExpressionOperators.NotEqualOp;
                    instructionType = InstructionType.NotEqual;
                }
                else if (_tokenizer.Token == Token.Greater)
                {
                    func = SimpleExpressionOperators.GreaterOp;
                    instructionType = InstructionType.Greater;
                }
                else if (_tokenizer.Token == Token.GreaterEqual)
                {
                    func = SimpleExpressionOperators.GreaterEqualOp;
                    instructionType = InstructionType.GreaterEqual;
                }
                else if (_tokenizer.Token == Token.Less)
                {
                    func = SimpleExpressionOperators.LessOp;
                    instructionType = InstructionType.Less;
                }
                else if (_tokenizer.Token == Token.LessEqual)
                {
                    func = SimpleExpressionOperators.LessEqualOp;
                    instructionType = InstructionType.LessEqual;
                }
                if (func == null)
                {
                    return n;
                }
                _tokenizer.NextToken();
                Node n2 = ParseAddSubtract();
                n = new NodeBinary(n, n2, func, instructionType);
            }
        }

        private Node ParseAddSubtract()
        {
            Node node = ParseMultiplyDivide();
            while (true)
            {
                System.Func<DataValue, DataValue, DataValue> func = null;
                InstructionType instructionType = InstructionType.Unknown;
                if (_tokenizer.Token == Token.Add)
                {
                    func = SimpleExpressionOperators.AddOp;
                    instructionType = InstructionType.Add;
                }
                else if (_tokenizer.Token == Token.Subtract)
                {
                    func = SimpleExpressionOperators.SubstractOp;
                    instructionType = InstructionType.Substract;
                }
                if (func == null)
                {
                    return node;
                }
                _tokenizer.NextToken();
                Node n2 = ParseMultiplyDivide();
                node = new NodeBinary(node, n2, func, instructionType);
            }
        }

        private Node ParseMultiplyDivide()
        {
            Node node = ParseUnary();
            while (true)
            {
                InstructionType instructionType = InstructionType.Unknown;
                System.Func<DataValue, DataValue, DataValue> func = null;
                if (_tokenizer.Token == Token.Multiply)
                {
                    func = SimpleExpressionOperators.MultiplyOp;
                    instructionType = InstructionType.Multiply;
                }
                else if (_tokenizer.Token == Token.Divide)
                {
                    func = SimpleExpressionOperators.DivideOp;
                    instructionType = InstructionType.Divide;
                }
                if (func == null)
                {
                    return node;
                }
                _tokenizer.NextToken();
                Node n2 = ParseUnary();
                node = new NodeBinary(node, n2, func, instructionType);
            }
        }

        /// <summary>
        /// Leading '+' signs are dropped, and each '-' wraps one Negate, so "- -3" becomes
        /// Negate(Negate(3)). Unary minus binds tighter than '*', so "-a * b" is (-a) * b.
        /// </summary>
        private Node ParseUnary()
        {
            while (_tokenizer.Token == Token.Add)
            {
                _tokenizer.NextToken();
            }
            if (_tokenizer.Token == Token.Subtract)
            {
                _tokenizer.NextToken();
                return new NodeUnary(ParseUnary(), new System.Func<DataValue, DataValue>(SimpleExpressionOperators.NegateOp), InstructionType.Negate);
            }
            return ParseLeaf();
        }

        private Node ParseLeaf()
        {
            if (_tokenizer.Token == Token.Number)
            {
                // The literals true and false also arrive here, as Number tokens holding 1 and 0.
                NodeNumber nodeNumber = new NodeNumber(_tokenizer.Number);
                _tokenizer.NextToken();
                return nodeNumber;
            }
            else if (_tokenizer.Token == Token.None)
            {
                NodeNone nodeNone = new NodeNone();
                _tokenizer.NextToken();
                return nodeNone;
            }
            else if (_tokenizer.Token == Token.String)
            {
                // The tokenizer keeps the text of a string literal in Identifier.
                NodeString nodeString = new NodeString(_tokenizer.Identifier);
                _tokenizer.NextToken();
                return nodeString;
            }
            else if (_tokenizer.Token == Token.OpenParens)
            {
                _tokenizer.NextToken();
                Node node = ParseExpressionRoot();
                // A comma after the first expression turns the group into an array definition of
                // every comma-separated expression. A single expression stays as it is.
                if (_tokenizer.Token == Token.Comma)
                {
                    List<Node> list = new List<Node>();
                    list.Add(node);
                    while (_tokenizer.Token == Token.Comma)
                    {
                        _tokenizer.NextToken();
                        node = ParseExpressionRoot();
                        list.Add(node);
                    }

                    node = new NodeArrayDefinition(list.ToArray());
                }
                if (_tokenizer.Token != Token.CloseParens)
                {
                    throw new SyntaxException("Missing close parenthesis");
                }
                _tokenizer.NextToken();

                // Indexing and member access also apply to a group, as in (a + b)[0].
                node = ParseAccessor(node);
                return node;
            }
            else if (_tokenizer.Token == Token.Identifier)
            {
                return ParseIdentifier();
            }
            else if (_tokenizer.Token == Token.OpenBracket)
            {
                return ParseArrayDefinition();
            }
            throw new SyntaxException($"Unexpected token: {_tokenizer.Token}");
        }

        /// <summary>
        /// "[]" gives an empty array. Elements are parsed with named arguments disabled.
        /// </summary>
        private Node ParseArrayDefinition()
        {
            if (_tokenizer.Token == Token.OpenBracket)
            {
                _tokenizer.NextToken();

                List<Node> subnodes;
                if (_tokenizer.Token == Token.CloseBracket)
                {
                    subnodes = new List<Node>();
                }
                else
                {
                    // Item2 is ignored because named arguments are not accepted here.
                    var v = ParseArguments();
                    subnodes = v.Item1;
                }

                if (_tokenizer.Token != Token.CloseBracket)
                {
                    throw new SyntaxException("Missing close square bracket");
                }
                _tokenizer.NextToken();

                Node node = new NodeArrayDefinition(subnodes.ToArray());
                // Allows an accessor directly on the literal, as in [1, 2][0].
                node = ParseAccessor(node);

                return node;
            }
            throw new SyntaxException($"Unexpected token: {_tokenizer.Token}");
        }

        /// <summary>
        /// An identifier followed by '(' becomes a call, and otherwise a name. When classObjectNode
        /// is given, which happens after a dot, the result is a method call or an attribute on that
        /// object instead of a free function or variable.
        /// </summary>
        private Node ParseIdentifier(Node classObjectNode = null)
        {
            var identifier = _tokenizer.Identifier;
            _tokenizer.NextToken();

            Node node = null;

            if (_tokenizer.Token == Token.OpenParens)
            {
                // Parameter mode must be on before NextToken lexes the first argument token,
                // because each token is lexed at the moment it is requested.
                _tokenizer.ParsingParameters(true);
                _tokenizer.NextToken();
                List<Node> nodes;

                Dictionary<string, Node> names = null;
                // For "f()" the call gets no arguments and names stays null.
                if (_tokenizer.Token == Token.CloseParens)
                {
                    nodes = new List<Node>();
                }
                else
                {
                    var o = ParseArguments(true);

                    nodes = o.Item1;
                    names = o.Item2;
                }
                // Mode is switched off before ')' is consumed, so the token after the call is
                // lexed normally. A nested call also switches it off here, which is why
                // ParseArguments switches it back on.
                _tokenizer.ParsingParameters(false);
                if (_tokenizer.Token != Token.CloseParens)
                {
                    throw new SyntaxException($"Missing close parenthesis and found {_tokenizer.Token}");
                }
                _tokenizer.NextToken();
                if (classObjectNode == null)
                {
                    node = new NodeFunctionCall(identifier, nodes.ToArray(), names);
                }
                else
                {
                    node = new NodeClassMethodCall(identifier, nodes.ToArray(), names, classObjectNode);
                }
            }
            else
            {
                if (classObjectNode == null)
                {
                    node = new NodeVariable(identifier);
                }
                else
                {
                    node = new NodeClassAttribute(identifier, classObjectNode);
                }
            }

            node = ParseAccessor(node);

            return node;
        }

        /// <summary>
        /// Reads any number of [index] suffixes, each wrapping the node so far, then an optional
        /// ".name" handed to ParseIdentifier, whose own ParseAccessor continues the chain. So
        /// "a.b[0].c(1)" calls c on element 0 of attribute b of a.
        /// </summary>
        private Node ParseAccessor(Node genericIdNode)
        {
            if (genericIdNode != null)
            {
                while (_tokenizer.Token == Token.OpenBracket)
                {
                    _tokenizer.NextToken();
                    if (_tokenizer.Token == Token.CloseBracket)
                    {
                        // "a[]" is rejected rather than parsed as an index.
                        throw new SyntaxException("Empty square brackets");
                    }
                    var n2 = ParseExpressionRoot();

                    if (_tokenizer.Token != Token.CloseBracket)
                    {
                        throw new SyntaxException("Missing close square bracket");
                    }
                    _tokenizer.NextToken();
                    genericIdNode = new NodeArrayAccess(genericIdNode, n2);
                }

                if (_tokenizer.Token == Token.Dot)
                {
                    _tokenizer.NextToken();

                    genericIdNode = ParseIdentifier(genericIdNode);
                }
            }

            return genericIdNode;
        }

        /// <summary>
        /// Returns the positional arguments and a named map, which is null unless a named argument
        /// appears. Once an identifier followed by '=' is seen, the rest goes to
        /// ParseNamedArguments, so positional arguments cannot follow named ones.
        /// </summary>
        private (List<Node>, Dictionary<string, Node>) ParseArguments(bool acceptNamedParameters = false)
        {
            List<Node> list = new List<Node>();
            Dictionary<string, Node> names = null;
            while (true)
            {
                // Switched on again each round, because a nested call inside the previous argument
                // turns the mode off when it finishes.
                _tokenizer.ParsingParameters(true);

                if (acceptNamedParameters &&
                    _tokenizer.Token == Token.Identifier &&
                    _tokenizer.LookAhead(1).Token == Token.SingleEqual)
                {
                    names = ParseNamedArguments();
                    break;
                }

                list.Add(ParseExpressionRoot());

                if (_tokenizer.Token != Token.Comma)
                {
                    break;
                }
                // Switched on again before NextToken lexes the token after the comma, for the same
                // nested-call reason.
                _tokenizer.ParsingParameters(true);
                _tokenizer.NextToken();
            }
            // The closing token has already been lexed by this point, so this only affects tokens
            // read later.
            _tokenizer.ParsingParameters(false);

            return (list, names);
        }

        /// <summary>
        /// Reads "name = expr" pairs separated by commas. A repeated name keeps its last value, so
        /// f(x=1, x=2) maps x to 2.
        /// </summary>
        private Dictionary<string, Node> ParseNamedArguments()
        {
            Dictionary<string, Node> dic = new Dictionary<string, Node>();
            while (true)
            {
                // The name is read from Identifier before NextToken replaces the current token.
                string name = _tokenizer.Identifier;

                _tokenizer.NextToken();
                if (_tokenizer.Token != Token.SingleEqual)
                {
                    throw new SyntaxException($"Expected = on named parameter and got {_tokenizer.Token}");
                }
                _tokenizer.NextToken();
                Node node = ParseExpressionRoot();

                dic[name] = node;

                if (_tokenizer.Token != Token.Comma)
                {
                    break;
                }
                _tokenizer.NextToken();
            }
            return dic;
        }

        /// <summary>
        /// Exceptions from tokenizing or parsing pass through unwrapped here, unlike in Compile.
        /// </summary>
        public static Node Parse(string str)
        {
            return Parse(new Tokenizer(new StringReader(str)));
        }

        public static CompiledExpression Compile(string str)
        {
            try
            {
                var node = Parse(new Tokenizer(new StringReader(str)));
                var p = new CompiledExpression();
                node.Compile(p);
                return p;
            }
            catch (Exception ex)
            {
                // Any failure, whether from lexing, parsing or node compilation, is rethrown with
                // the source text and the original exception as its inner exception.
                throw new InvalidOperationException("Failed to parse required expression from " + str, ex);
            }
        }

        public static Node Parse(Tokenizer tokenizer)
        {
            Parser p = new Parser(tokenizer);
            Node ret = p.ParseExpression();
            return ret;
        }
    }
}
