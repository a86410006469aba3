/*
 * Chooses between two expressions by a condition, taking the true branch when the condition's
 * GetBool is true.
 */
namespace SimpleExpressionEngine
{
    internal class NodeConditional : Node
    {
        private Node conditionNode;
        private Node trueNode;
        private Node falseNode;

        public NodeConditional(Node conditionNode, Node trueNode, Node falseNode)
        {
            this.conditionNode = conditionNode;
            this.trueNode = trueNode;
            this.falseNode = falseNode;
        }

        public override DataValue Eval(IContext ctx)
        {
            var cond = conditionNode.Eval(ctx);
            if (cond.GetBool())
                return trueNode.Eval(ctx);
            else
                return falseNode.Eval(ctx);
        }

        public override void Compile(CompiledExpression expression)
        {
            // The order false, true, condition matches the pops in the runtime's IfElse. Because
            // both branches are emitted, compiled code computes both, while Eval computes only
            // one.
            falseNode.Compile(expression);
            trueNode.Compile(expression);
            conditionNode.Compile(expression);
            expression.AddInstruction(InstructionType.IfElse, 0);
        }
    }
}
