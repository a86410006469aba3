/*
 * Applies a two-operand operator. Eval calls the operator delegate directly, while Compile emits
 * the given instruction type, whose runtime case picks its own operator, so the delegate and the
 * instruction type passed in must agree.
 */
using System;

namespace SimpleExpressionEngine
{
    internal class NodeBinary : Node
    {
        private Node _lhs;
        private Node _rhs;
        private Func<DataValue, DataValue, DataValue> _op;
        private InstructionType _instructionType;
        
        public NodeBinary(Node lhs, Node rhs, Func<DataValue,DataValue, DataValue> op, 
            InstructionType instructionType)
        {
            _lhs = lhs;
            _rhs = rhs;
            _op = op;
            _instructionType = instructionType;
        }
        
        public override DataValue Eval(IContext ctx)
        {
            var lhsVariable = _lhs.Eval(ctx);
            var rhsVariable = _rhs.Eval(ctx); 
            return _op(lhsVariable,rhsVariable);
        }

        public override void Compile(CompiledExpression expression)
        {
            // Left before right, so the runtime pops the right operand first.
            _lhs.Compile(expression);
            _rhs.Compile(expression);
            expression.AddInstruction(_instructionType,0);
        }
    }
}
