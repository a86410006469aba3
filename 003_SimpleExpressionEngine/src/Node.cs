/*
 * Expression tree node that either evaluates directly or emits stack instructions.
 */
namespace SimpleExpressionEngine
{
    public abstract class Node
    {
        public abstract DataValue Eval(IContext ctx);
        public abstract void Compile(CompiledExpression expression);
    }
}
