/*
 * Builds an array literal from its element expressions, evaluated left to right.
 */
namespace SimpleExpressionEngine
{
    public class NodeArrayDefinition : Node
    {
        private Node[] _arguments;
        
        public NodeArrayDefinition(Node[] arguments)
        {
            _arguments = arguments;
        }

        public override DataValue Eval(IContext ctx)
        {
            var argCount = _arguments.Length;

            var dataValueArray = new DataValue[argCount];
            for (int i = 0; i < _arguments.Length; ++i)
            {
                dataValueArray[i] = _arguments[i].Eval(ctx);
            }
            
            return DataValue.ComposeArray(dataValueArray);
        }
        
        public override void Compile(CompiledExpression expression)
        {
            for (int i = 0; i < _arguments.Length; ++i)
            {
                _arguments[i].Compile(expression);
            }
            
            // The element count travels as the instruction argument instead of a pushed value, so
            // the runtime pops exactly that many. For example, [a, b, c] emits three element
            // loads, then ArrayDefinition 3.
            expression.AddInstruction(InstructionType.ArrayDefinition, _arguments.Length);
        }
    }

}
