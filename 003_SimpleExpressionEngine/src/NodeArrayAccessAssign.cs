/*
 * Stores a value into an array element and yields that value, after ResetData, as the expression's
 * result.
 */
namespace SimpleExpressionEngine
{
    public class NodeArrayAccessAssign : Node
    {
        private Node arrayNode;
        private Node indexNode;
        private Node valueExp;

        /// <summary>
        /// Takes the array and index from an existing access node, and never evaluates the access
        /// node itself.
        /// </summary>
        public NodeArrayAccessAssign(NodeArrayAccess variable, Node valueExp)
        {
            arrayNode = variable.ArrayNode;
            indexNode = variable.IndexNode;
            this.valueExp = valueExp;
        }
        
        public override DataValue Eval(IContext ctx)
        {
            var arrayValue = arrayNode.Eval(ctx);
            var indexValue = indexNode.Eval(ctx);
            var index = indexValue.GetInt();
            var assignValue = valueExp.Eval(ctx);
            arrayValue.SetArrayValueAtIndex(index,assignValue);
            assignValue.ResetData();
            return assignValue;
        }
        
        public override void Compile(CompiledExpression expression)
        {
            // The value is compiled first so it sits below the array and index, which the runtime
            // pops in reverse. In compiled form a string index writes a dictionary key, whereas
            // Eval always converts the index with GetInt.
            valueExp.Compile(expression);
            arrayNode.Compile(expression);
            indexNode.Compile(expression);
            expression.AddInstruction(InstructionType.ArrayIndexAssign, 0);
        }
    }
}
