/*
 * Static operator implementations that take already-evaluated DataValue operands and return a new
 * DataValue; Parser attaches them to unary and binary nodes. Add and Subtract choose their
 * behaviour from the operands' DataType in a fixed order and fall back to a public static operator
 * found by reflection on object references. Multiply, Divide and the ordering comparisons convert
 * both sides with GetFloat, the logical operators use GetBool, and equality defers to
 * DataValue.Equals.
 */
using System;


namespace SimpleExpressionEngine
{
    public class SimpleExpressionOperators
    {
        public static DataValue NegateOp(DataValue a)
        {
            return new DataValue(-a.GetFloat());
        }
        public static DataValue AddOp(DataValue a, DataValue b)
        {
            // The string check comes first, so a string plus a number concatenates the two
            // GetAsString results instead of adding.
            if (a.GetDataType() == DataType.String || b.GetDataType() == DataType.String)
            {
                return new DataValue(a.GetAsString() + b.GetAsString());
            }
            else if (a.GetDataType() == DataType.Float || b.GetDataType() == DataType.Float)
            {
                return new DataValue(a.GetFloat() + b.GetFloat());
            }
            else if (a.GetDataType() == DataType.ObjectRef || b.GetDataType() == DataType.ObjectRef)
            {
                object a1 = a.GetObject();
                object b1 = b.GetObject();

                // The operator is looked up only on the left operand's runtime type. A null left
                // object or a type without op_Addition falls through to the exception. If several
                // op_Addition overloads exist, GetMethod by name alone throws
                // AmbiguousMatchException.
                System.Reflection.MethodBase m = a1?.GetType().GetMethod("op_Addition", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (m != null)
                    return new DataValue(m.Invoke(null, new object[] { a1, b1 }));
            }
            throw new InvalidOperationException($"Add not supported on type {a.GetSystemType()} and {b.GetSystemType()}");
        }
        public static DataValue SubstractOp(DataValue a, DataValue b)
        {
            // There is no string branch, so subtracting with a string operand goes to the object
            // check or throws.
            if (a.GetDataType() == DataType.Float || b.GetDataType() == DataType.Float)
            {
                return new DataValue(a.GetFloat() - b.GetFloat());
            }
            else if (a.GetDataType() == DataType.ObjectRef || b.GetDataType() == DataType.ObjectRef)
            {
                object a1 = a.GetObject();
                object b1 = b.GetObject();

                System.Reflection.MethodBase m = a1?.GetType().GetMethod("op_Subtraction", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (m != null)
                    return new DataValue(m.Invoke(null, new object[] { a1, b1 }));
            }
            throw new InvalidOperationException($"Substract not supported on type {a.GetSystemType()} and {b.GetSystemType()}");
        }
        public static DataValue MultiplyOp(DataValue a, DataValue b)
        {
            return new DataValue(a.GetFloat() * b.GetFloat());
        }
        public static DataValue DivideOp(DataValue a, DataValue b)
        {
            // This is float division, so dividing by zero gives infinity or NaN rather than
            // throwing.
            return new DataValue(a.GetFloat() / b.GetFloat());
        }
        public static DataValue EqualOp(DataValue a, DataValue b)
        {
            return new DataValue(a.Equals(b));
        }
        public static DataValue NotEqualOp(DataValue a, DataValue b)
        {
            return new DataValue(!a.Equals(b));
        }
        public static DataValue LessOp(DataValue a, DataValue b)
        {
            return new DataValue(a.GetFloat() < b.GetFloat());
        }
        public static DataValue GreaterOp(DataValue a, DataValue b)
        {
            return new DataValue(a.GetFloat() > b.GetFloat());
        }
        public static DataValue LessEqualOp(DataValue a, DataValue b)
        {
            return new DataValue(a.GetFloat() <= b.GetFloat());
        }
        public static DataValue GreaterEqualOp(DataValue a, DataValue b)
        {
            return new DataValue(a.GetFloat() >= b.GetFloat());
        }
        public static DataValue NotOp(DataValue a)
        {
            return new DataValue(!a.GetBool());
        }
        public static DataValue AndOp(DataValue a, DataValue b)
        {
            // Both operands are already values when this runs, so nothing here skips evaluating
            // the right side.
            return new DataValue(a.GetBool() && b.GetBool());
        }
        public static DataValue OrOp(DataValue a, DataValue b)
        {
            return new DataValue((a.GetBool() || b.GetBool()));
        }
    }
}
