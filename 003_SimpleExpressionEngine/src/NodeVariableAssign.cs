/*
 * Assigns an expression's value to a named variable and yields that value, after reset, as the
 * result.
 */
namespace SimpleExpressionEngine
{
    public class NodeVariableAssign : Node
    {
        string _variableName;
        Node _valueExp;
        
        public NodeVariableAssign(NodeVariable variable, Node valueExp)
        {
            _variableName = variable.VariableName;
            _valueExp = valueExp;
        }
        
        public override DataValue Eval(IContext ctx)
        {
            var variable = _valueExp.Eval(ctx);
            ctx.SetVariable(_variableName, variable);
            //mark as none so there are no chained assignments that could be inadvertently affected
            variable.ResetData();
            return variable;
        }
        
        public override void Compile(CompiledExpression expression)
        {
            // The value goes on the stack first; SetVariable then pops it and pushes it back as
            // the assignment's result.
            _valueExp.Compile(expression);

            var variableIndex = expression.AddConstantValue(_variableName);
            expression.AddInstruction(InstructionType.SetVariable, variableIndex);
        }
    }
}
