/*
 * Leaf and one-operand nodes: None, number and string literals, and unary operators. Each
 * literal's Eval builds a fresh value. Compiled code instead loads constants stored in the
 * CompiledExpression, or for None pushes the runtime's single shared None value.
 */
using System;

namespace SimpleExpressionEngine
{
    internal class NodeNone : Node
    {
        public override DataValue Eval(IContext ctx)
        {
            // Creates a new value per call, so separate evaluations return distinct objects.
            var dataValue = new DataValue();
            dataValue.SetToNone();
            return dataValue;
        }

        public override void Compile(CompiledExpression expression)
        {
            expression.AddInstruction(InstructionType.LoadNone,0);
        }
    }

    internal class NodeNumber : Node
    {
        public NodeNumber(float number)
        {
            _number = number;
        }

        private float _number;
        
        public override DataValue Eval(IContext ctx)
        {
            return new DataValue(_number);
        }

        public override void Compile(CompiledExpression expression)
        {
            // Stores the number in the expression's constant table and loads it by index.
            var constantIndex = expression.AddConstantValue(_number);
            expression.AddInstruction(InstructionType.LoadFloat,constantIndex);
        }
    }

    public class NodeString : Node
    {
        public NodeString(string str)
        {
            _str = str;
        }
        
        private string _str;
        
        public override DataValue Eval(IContext ctx)
        {
            return new DataValue(_str);
        }

        public override void Compile(CompiledExpression expression)
        {
            var constantIndex = expression.AddConstantValue(_str);
            expression.AddInstruction(InstructionType.LoadString,constantIndex);
        }
    }


    /// <summary>
    /// Eval calls the given delegate, while Compile emits the instruction type, whose runtime case
    /// supplies its own operator. Both constructor arguments must therefore describe the same
    /// operation.
    /// </summary>
    internal class NodeUnary : Node
    {
        private Node _rhs;
        private Func<DataValue, DataValue> _op;
        
        private InstructionType _instructionType;
        
        public NodeUnary(Node rhs, Func<DataValue, DataValue> op, 
            InstructionType instructionType) 
        {
            _rhs = rhs;
            _op = op;
            _instructionType = instructionType;
        }
        
        public override DataValue Eval(IContext ctx)
        {
            var rhsVariable = _rhs.Eval(ctx);
            return _op(rhsVariable);
        }

        public override void Compile(CompiledExpression expression)
        {
            // The operand first, then the instruction that pops it.
            _rhs.Compile(expression);
            expression.AddInstruction(_instructionType, 0);
        }
    }
}
