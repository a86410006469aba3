/*
 * Reads a named attribute from the value of an object expression through
 * IContext.ResolveAttribute.
 */
using SimpleExpressionEngine;

namespace SimpleExpressionEngine
{
    public class NodeClassAttribute : Node
    {
        public NodeClassAttribute(string variableName, Node classObjectNode)
        {
            VariableName = variableName;
            ClassObjectNode = classObjectNode;
        }
        
        public string VariableName { get; set; }
        
        public Node ClassObjectNode { get; set; }

        public override DataValue Eval(IContext ctx)
        {
            var lhs = ClassObjectNode.Eval(ctx);
            
            // An unresolved attribute throws here, while the compiled LoadAttribute pushes None
            // instead.
            if (!ctx.ResolveAttribute(lhs,VariableName, out var value))
            {
                throw new System.IO.InvalidDataException($"Can't find attribute {VariableName}");
            }

            return value;
        }
        
        public override void Compile(CompiledExpression expression)
        {
            ClassObjectNode.Compile(expression);
            // The object's code comes first so it is on the stack when LoadAttribute pops it. The
            // name travels as a string-constant index.
            var stringIndex = expression.AddConstantValue(VariableName);
            expression.AddInstruction(InstructionType.LoadAttribute,stringIndex);
        }
    }
}
