/*
 * Checks a small expression engine by running each source both through Parser.Compile with
 * ExpressionRuntime.Execute and through Parser.Parse with Eval, requiring the same result.
 * TestContext serves plain names from a dictionary, exposes one TestObject as the variable o and
 * as its library object, and reports no functions.
 */
using System.Collections.Generic;
using SimpleExpressionEngine;
using Xunit;

namespace Tests.SimpleExpressionEngine
{
    /// <summary>
    /// Reached from expressions as o: its field takes assignments, and Add covers positional, named
    /// and default arguments; with b defaulting to 10, o.Add(1) gives 11.
    /// </summary>
    public class TestObject
    {
        public float f;

        public float Add(float a, float b = 10f)
        {
            return a + b;
        }
    }

    public class TestContext : ExpressionReflectionContext
    {
        /// <summary>
        /// Every read and write of a plain name goes through this dictionary, so tests seed inputs
        /// and check results here.
        /// </summary>
        public readonly Dictionary<string, DataValue> Variables = new Dictionary<string, DataValue>();
        public readonly TestObject Obj = new TestObject();

        public TestContext()
        {
            Variables["o"] = new DataValue(Obj);
        }

        public override bool ResolveVariable(string name, out DataValue value)
        {
            return Variables.TryGetValue(name, out value);
        }

        public override void SetVariable(string name, DataValue value)
        {
            Variables[name] = value;
        }

        public override bool CallFunction(string name, DataValue[] arguments, Dictionary<string, DataValue> namedArgument, out DataValue outputValue)
        {
            outputValue = new DataValue();
            // Every call by name is reported as not found; o.Add still works, so method calls on o
            // do not come through here.
            return false;
        }

        protected override object[] GetLibraryObjects()
        {
            return new object[] { Obj };
        }
    }

    public class ExpressionTests
    {
        private static DataValue Run(string expression, TestContext context)
        {
            return ExpressionRuntime.Execute(Parser.Compile(expression), context);
        }

        /// <summary>
        /// With a = 3: -a + 1 is -3 + 1 = -2, and not a &gt; 5 negates the comparison (3 &gt; 5 is
        /// false), so true reads back as 1 through GetFloat.
        /// </summary>
        [Theory]
        [InlineData("1 + 2 * 3", 7f)]
        [InlineData("(1 + 2) * 3", 9f)]
        [InlineData("-a + 1", -2f)]
        [InlineData("not a > 5", 1f)]
        [InlineData("o.Add(1)", 11f)]
        [InlineData("o.Add(1, b=5)", 6f)]
        public void NumbersCompileAndEvalAlike(string expression, float expected)
        {
            var context = new TestContext();
            context.Variables["a"] = new DataValue(3f);
            Assert.Equal(expected, Run(expression, context).GetFloat());
            Assert.Equal(expected, Parser.Parse(expression).Eval(context).GetFloat());
        }

        /// <summary>
        /// 'x' + 1 joins as text; with a = 3 the conditional picks y for a &gt; 1 and n for a &gt;
        /// 5; list indexing starts at 0.
        /// </summary>
        [Theory]
        [InlineData("'x' + 1", "x1")]
        [InlineData("'y' if a > 1 else 'n'", "y")]
        [InlineData("'y' if a > 5 else 'n'", "n")]
        [InlineData("['a', 'b'][1]", "b")]
        public void StringsCompileAndEvalAlike(string expression, string expected)
        {
            var context = new TestContext();
            context.Variables["a"] = new DataValue(3f);
            Assert.Equal(expected, Run(expression, context).GetAsString());
            Assert.Equal(expected, Parser.Parse(expression).Eval(context).GetAsString());
        }

        [Fact]
        public void AssignmentsStoreValues()
        {
            var context = new TestContext();
            // b is new: assignment creates it in Variables, and += then reads and rewrites it, 5 +
            // 2 = 7.
            Run("b = 5", context);
            Assert.Equal(5f, context.Variables["b"].GetFloat());
            Run("b += 2", context);
            Assert.Equal(7f, context.Variables["b"].GetFloat());
            Run("o.f = 7", context);
            Assert.Equal(7f, context.Obj.f);
            // A failed expression leaves the shared runtime usable.
            Assert.ThrowsAny<System.Exception>(() => Run("1 + missing", context));
            Assert.Equal(3f, Run("1 + 2", context).GetFloat());
        }

        [Theory]
        [InlineData("1 +")]
        [InlineData("(1 + 2")]
        public void BadInputRaisesSyntaxException(string expression)
        {
            Assert.Throws<SyntaxException>(() => Parser.Parse(expression));
        }
    }
}
