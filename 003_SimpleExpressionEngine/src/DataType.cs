/*
 * Value kinds that the operators check through GetDataType to choose their behaviour.
 */
using System;

namespace SimpleExpressionEngine
{
    public enum DataType
    {
        Unknown,
        Float,
        String,
        ObjectRef,
        None,
    }
}
