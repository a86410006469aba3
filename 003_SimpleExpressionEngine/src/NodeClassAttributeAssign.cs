/*
 * Assigns a value to an attribute of an object and yields the assigned value, after reset, as the
 * result.
 */
using SimpleExpressionEngine;

namespace SimpleExpressionEngine
{
    public class NodeClassAttributeAssign : Node
    {
        string _variableName;
        Node _classObjectNode;
        Node _valueExp;
        
        public NodeClassAttributeAssign(NodeClassAttribute attribute, Node valueExp)
        {
            _variableName = attribute.VariableName;
            _classObjectNode = attribute.ClassObjectNode;
            _valueExp = valueExp;
        }
        
        public override DataValue Eval(IContext ctx)
        {
            // The value is evaluated before the object, matching the compiled order.
            var value = _valueExp.Eval(ctx);
            var rhs = _classObjectNode.Eval(ctx);

            ctx.SetAttribute(rhs, _variableName, value);
            
            //mark as none so there are no chained assignments that could be inadvertently affected
            value.ResetData();
            return value;
        }
        
        public override void Compile(CompiledExpression expression)
        {
            // Value, then object: the runtime's SetAttribute pops the object first and the value
            // under it. Swapping these two lines would set the attribute on the wrong operand.
            _valueExp.Compile(expression);
            _classObjectNode.Compile(expression);
            var variableIndex = expression.AddConstantValue(_variableName);
            expression.AddInstruction(InstructionType.SetAttribute, variableIndex);
        }
    }
}
