/*
 * Reads one array element by index. Eval does it directly; Compile emits the array, then the
 * index, for the runtime's ArrayIndex instruction.
 */
namespace SimpleExpressionEngine
{
    public class NodeArrayAccess : Node
    {
        public NodeArrayAccess(Node arrayNode, Node indexNode)
        {
            ArrayNode = arrayNode;
            IndexNode = indexNode;
        }

        public Node ArrayNode { get; set; }
        public Node IndexNode { get; set; }

        public override DataValue Eval(IContext ctx)
        {
            var arrayValue = ArrayNode.Eval(ctx);
            var indexValue = IndexNode.Eval(ctx);
            var index = indexValue.GetInt();
            return arrayValue.GetArrayValueAtIndex(index);
        }
        
        public override void Compile(CompiledExpression expression)
        {
            // Array first, index second, because the runtime pops the index from the top.
            ArrayNode.Compile(expression);
            IndexNode.Compile(expression);
            expression.AddInstruction(InstructionType.ArrayIndex, 0);
        }
    }
}
