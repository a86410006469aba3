/*
 * Operation codes attached to parsed nodes, for example when Parser builds a binary or unary node
 * for an operator.
 */
using System;

namespace SimpleExpressionEngine
{
    [Serializable]
    public enum InstructionType
    {
        Unknown,
        LoadFloat,
        Negate,
        Add,
        Substract,
        Multiply,
        Divide,
        LoadVariable,
        FunctionCall,
        Equal,
        NotEqual,
        Greater,
        GreaterEqual,
        Less,
        LessEqual,
        Not,
        And,
        Or,
        LoadString,
        LoadObject,
        ArrayDefinition,
        ArrayIndex,
        LoadAttribute,
        MethodCall,
        SetVariable,
        SetAttribute,
        ArrayIndexAssign,
        IfElse,
        LoadNone,
    }
}
