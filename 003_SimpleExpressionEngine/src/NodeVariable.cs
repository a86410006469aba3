/*
 * Reads a named variable through IContext.ResolveVariable; an unknown name throws in both Eval and
 * compiled form.
 */
namespace SimpleExpressionEngine
{
    public class NodeVariable : Node
    {
        public NodeVariable(string variableName)
        {
            VariableName = variableName;
        }
        
        public string VariableName { get; set; }

        public override DataValue Eval(IContext ctx)
        {
            if (!ctx.ResolveVariable(VariableName,out var value))
            {
                throw new System.IO.InvalidDataException($"Can't find attribute {VariableName}");
            }
            return value;
        }
        
        public override void Compile(CompiledExpression expression)
        {
            // Only the name is stored; the lookup happens at run time through the context.
            var stringIndex = expression.AddConstantValue(VariableName);
            expression.AddInstruction(InstructionType.LoadVariable,stringIndex);
        }
    }
}
