/*
 * Stores a compiled expression as a flat list of instructions plus three constant pools, one each
 * for floats, strings and objects. Each instruction is a type tag with an integer argument that
 * defaults to 0. The three Add methods search their pool first and return the existing position
 * when an equal value is already there, so a repeated constant is stored once. Clone builds a new
 * instance with new lists, and Reset empties all four lists so the instance can be reused.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SimpleExpressionEngine
{
    [System.Serializable]
    public struct CompiledInstruction
    {
        public InstructionType type;
        /// <summary>
        /// Integer operand of the instruction; AddInstruction stores 0 here when no index is
        /// passed.
        /// </summary>
        public int argumentIndex;

        public CompiledInstruction(InstructionType type, int argumentIndex)
        {
            this.type = type;
            this.argumentIndex = argumentIndex;
        }
    }

    [System.Serializable]
    public class CompiledExpression
    {
        public List<CompiledInstruction> instructions;
        public List<float> constantFloats;
        public List<string> constantStrings;
        public List<object> constantObjects;

        public CompiledExpression()
        {
            instructions = new List<CompiledInstruction>();
            constantFloats = new List<float>();
            constantStrings = new List<string>();
            constantObjects = new List<object>();
        }

        public static CompiledExpression Clone(CompiledExpression source)
        {
            CompiledExpression result = new CompiledExpression();
            // The lists are new, but object constants are copied by reference, so the clone and
            // the source share the same constantObjects instances.
            result.instructions.AddRange(source.instructions);
            result.constantFloats.AddRange(source.constantFloats);
            result.constantStrings.AddRange(source.constantStrings);
            result.constantObjects.AddRange(source.constantObjects);
            return result;
        }

        public void Reset()
        {
            instructions.Clear();
            constantFloats.Clear();
            constantStrings.Clear();
            constantObjects.Clear();
        }

        public int AddConstantValue(float number)
        {
            // IndexOf does a linear search, so adding 2.5 twice returns 0 both times and the pool
            // keeps one entry.
            int index = constantFloats.IndexOf(number);
            if(index == -1)
            {
                index = constantFloats.Count;
                constantFloats.Add(number);
            }
            return index;
        }

        public int AddConstantValue(string str)
        {
            int index = constantStrings.IndexOf(str);
            if(index == -1)
            {
                index = constantStrings.Count;
                constantStrings.Add(str);
            }
            return index;
        }

        public int AddConstantObject(object str)
        {
            // Objects are matched with Equals, so two distinct instances that compare equal share
            // one slot.
            int index = constantObjects.IndexOf(str);
            if(index == -1)
            {
                index = constantObjects.Count;
                constantObjects.Add(str);
            }
            return index;
        }

        public void AddInstruction(InstructionType type, int index = 0)
        {
            instructions.Add(new CompiledInstruction(type, index));
        }

        public bool IsEmpty()
        {
            // Only instructions are checked, so an expression with constants but no instructions
            // still counts as empty.
            return instructions.Count == 0;
        }
    }
}
