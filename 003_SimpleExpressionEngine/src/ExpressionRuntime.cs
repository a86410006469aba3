/*
 * Runs a CompiledExpression as a stack machine. Each instruction pops its operands from
 * executionStack and pushes its result, and the value on top when the instruction list ends is the
 * expression's result. The Node classes' Compile methods emit instructions in the order the pops
 * here expect, so any change to a push order there must be matched by a change to the pop order
 * here. Names, attributes, functions and methods are resolved through the IContext passed in, and
 * every instruction that needs it throws when the context is null. The static Execute runs on one
 * shared instance, whose stack must be empty at the start of each run.
 */
using System;
using System.Collections.Generic;

namespace SimpleExpressionEngine
{
    public class ExpressionRuntime
    {
        /// <summary>
        /// Operand stack shared by every instruction of a run. It must be empty between runs, and
        /// ExecuteWithInstance refuses to start otherwise.
        /// </summary>
        public Stack<DataValue> executionStack = null;
        /// <summary>
        /// Single None value pushed by LoadNone and by an unresolved LoadAttribute, so all those
        /// results refer to one static object. The constructor sets it to None each time a runtime
        /// is created.
        /// </summary>
        private static DataValue k_ReusableNone = new DataValue();
        /// <summary>
        /// Returned for zero positional arguments, so calls with none allocate nothing.
        /// </summary>
        private static DataValue[] k_EmptyArguments = new DataValue[0];
        /// <summary>
        /// Returned for zero named arguments. The Eval paths pass null in that case, but compiled
        /// calls always hand the context a dictionary.
        /// </summary>
        private static Dictionary<string, DataValue> k_EmptyNameArguments = new Dictionary<string, DataValue>();

        /// <summary>
        /// Instance used by the static Execute; Clear replaces it with a fresh one.
        /// </summary>
        private static ExpressionRuntime sharedRuntimeInstance = new ExpressionRuntime();
        
        /// <summary>
        /// Private, so runtimes are only created by the static field initializer and by Clear.
        /// </summary>
        private ExpressionRuntime()
        {
            executionStack = new Stack<DataValue>();
            k_ReusableNone.SetToNone();
        }

        /// <summary>
        /// Runs each instruction in order, then pops the top of the stack as the result. Values
        /// left below the result stay on the stack and make the next call throw. An exception
        /// clears the stack before it propagates, so later runs can still start.
        /// </summary>
        public DataValue ExecuteWithInstance(CompiledExpression compiled, IContext context = null)
        {
            // A non-empty stack means either leftovers from an earlier run or a nested call made
            // from a context callback while outer operands are still pushed, such as the 1 in 1 +
            // f().
            if (executionStack.Count > 0)
            {
                throw new InvalidOperationException("Execution Runtime is being used or corrupted");
            }
            
            try
            {
                foreach (var instruction in compiled.instructions)
                {
                    ExecuteInstruction(compiled, instruction, context);
                }
            }
            catch
            {
                // Without this, a failed run would leave partial operands behind and every later
                // run would hit the check above.
                executionStack.Clear();
                throw;
            }
            
            return executionStack.Pop();
        }

        /// <summary>
        /// Dispatches one instruction. For name-based instructions argumentIndex indexes
        /// constantStrings; for the load instructions it indexes the matching constant table; for
        /// ArrayDefinition it is the element count. A type with no case does nothing.
        /// </summary>
        public void ExecuteInstruction(CompiledExpression compiled, CompiledInstruction instruction, IContext context)
        {
            switch(instruction.type)
            {
                case InstructionType.Add: 
                    BinaryInstruction(SimpleExpressionOperators.AddOp); 
                    break;
                case InstructionType.Substract: 
                    BinaryInstruction(SimpleExpressionOperators.SubstractOp); 
                    break;
                case InstructionType.Multiply: 
                    BinaryInstruction(SimpleExpressionOperators.MultiplyOp); 
                    break;
                case InstructionType.Divide: 
                    BinaryInstruction(SimpleExpressionOperators.DivideOp); 
                    break;
                case InstructionType.Equal: 
                    BinaryInstruction(SimpleExpressionOperators.EqualOp); 
                    break;
                case InstructionType.NotEqual: 
                    BinaryInstruction(SimpleExpressionOperators.NotEqualOp); 
                    break;
                case InstructionType.Greater: 
                    BinaryInstruction(SimpleExpressionOperators.GreaterOp); 
                    break;
                case InstructionType.GreaterEqual: 
                    BinaryInstruction(SimpleExpressionOperators.GreaterEqualOp); 
                    break;
                case InstructionType.Less: 
                    BinaryInstruction(SimpleExpressionOperators.LessOp); 
                    break;
                case InstructionType.LessEqual: 
                    BinaryInstruction(SimpleExpressionOperators.LessEqualOp); 
                    break;
                case InstructionType.And: 
                    BinaryInstruction(SimpleExpressionOperators.AndOp); 
                    break;
                case InstructionType.Or: 
                    BinaryInstruction(SimpleExpressionOperators.OrOp); 
                    break;
                case InstructionType.Negate: 
                    UnaryInstruction(SimpleExpressionOperators.NegateOp); 
                    break;
                case InstructionType.Not: 
                    UnaryInstruction(SimpleExpressionOperators.NotOp); 
                    break;
                case InstructionType.LoadVariable: 
                    LoadVariable(compiled.constantStrings[instruction.argumentIndex], context);
                    break;
                case InstructionType.SetVariable: 
                    SetVariable(compiled.constantStrings[instruction.argumentIndex], context);
                    break;
                case InstructionType.LoadAttribute: 
                    LoadAttribute(compiled.constantStrings[instruction.argumentIndex], context);
                    break;
                case InstructionType.SetAttribute: 
                    SetAttribute(compiled.constantStrings[instruction.argumentIndex], context);
                    break;
                case InstructionType.FunctionCall:
                    FunctionCall(compiled.constantStrings[instruction.argumentIndex], context);
                    break;
                case InstructionType.MethodCall:
                    MethodCall(compiled.constantStrings[instruction.argumentIndex], context);
                    break;
                case InstructionType.ArrayDefinition:
                    // Here the argument is an element count, not a constant index.
                    CreateArrayDefinition(instruction.argumentIndex);
                    break;
                case InstructionType.IfElse:
                    IfElse(context);
                    break;
                case InstructionType.ArrayIndex:
                    ResolveArrayIndex();
                    break;
                case InstructionType.ArrayIndexAssign:
                    ArrayIndexAssign();
                    break;
                case InstructionType.LoadFloat: 
                    var floatValue = compiled.constantFloats[instruction.argumentIndex];
                    executionStack.Push(new DataValue(floatValue));
                    break;
                case InstructionType.LoadString:
                    var stringValue = compiled.constantStrings[instruction.argumentIndex];
                    executionStack.Push(new DataValue(stringValue));
                    break;
                case InstructionType.LoadObject:
                    var objectValue = compiled.constantObjects[instruction.argumentIndex];
                    executionStack.Push(new DataValue(objectValue));
                    break;
                case InstructionType.LoadNone:
                    // Pushes the shared instance rather than a new value each time.
                    executionStack.Push(k_ReusableNone);
                    break;
            }
        }

        /// <summary>
        /// The right operand is popped first because the left one was pushed first. For 5 - 2 the
        /// pushes are 5 then 2, so rhs is 2 and lhs is 5, giving 3.
        /// </summary>
        private void BinaryInstruction(Func<DataValue, DataValue, DataValue> func)
        {
            var rhs = executionStack.Pop();
            var lhs = executionStack.Pop();
            executionStack.Push(func(lhs, rhs));
        }

        /// <summary>
        /// NodeConditional.Compile pushes false, true, condition, so they pop in reverse. Both
        /// branches have already been computed by the time this runs, unlike Eval, which evaluates
        /// only the chosen branch.
        /// </summary>
        private void IfElse(IContext context)
        {
            var cond =  executionStack.Pop();
            var trueVal = executionStack.Pop();
            var falseVal =  executionStack.Pop();
            
            if (cond.GetBool())
                executionStack.Push(trueVal);
            else
                executionStack.Push(falseVal);
        }

        private void UnaryInstruction(Func<DataValue, DataValue> func)
        {
            var rhs = executionStack.Pop();
            executionStack.Push(func(rhs));
        }

        /// <summary>
        /// Unlike LoadAttribute, an unresolved name throws rather than yielding None.
        /// </summary>
        private void LoadVariable(string variableName, IContext context)
        {
            if (context == null)
            {
                throw new NotImplementedException("Context not valid");
            }

            if (!context.ResolveVariable(variableName,out var value))
            {
                throw new System.IO.InvalidDataException($"Can't find attribute {variableName}");
            }
            executionStack.Push(value);
        }

        private void SetVariable(string variableName, IContext context)
        {
            if (context == null)
            {
                throw new NotImplementedException("Context not valid");
            }

            // The popped value is the assignment's right-hand side. It is pushed back afterwards
            // so the assignment itself yields a value.
            var value = executionStack.Pop();
            context.SetVariable(variableName, value);
            //Mark as none, so if we don't get stomp the value accidentally, since we are aliasing the original variable instance
            value.ResetData();
            executionStack.Push(value);
        }

        /// <summary>
        /// Pops the object the attribute is read from. An unresolved attribute yields the shared
        /// None here, whereas NodeClassAttribute.Eval throws.
        /// </summary>
        private void LoadAttribute(string variableName, IContext context)
        {
            if (context == null)
            {
                throw new NotImplementedException("Context not valid");
            }
            
            var rhs = executionStack.Pop();
            if (!context.ResolveAttribute(rhs,variableName,out var value))
            {
                value = k_ReusableNone; 
            }
            
            executionStack.Push(value);
        }
        
        private void SetAttribute(string variableName, IContext context)
        {
            if (context == null)
            {
                throw new NotImplementedException("Context not valid");
            }
            
            // NodeClassAttributeAssign.Compile pushes the value and then the object, so lhs here
            // is the object and rhs is the value being assigned.
            var lhs = executionStack.Pop();
            var rhs = executionStack.Pop();
            
            context.SetAttribute(lhs,variableName, rhs);
            //Mark as none, so if we don't get stomp the value accidentally, since we are aliasing the original variable instance
            rhs.ResetData();
            executionStack.Push(rhs);
        }
        
        /// <summary>
        /// Fills the array from the end because the last argument is on top. Pushing a, b, c puts c
        /// at index 2, b at 1 and a at 0, which restores call order.
        /// </summary>
        private DataValue[] PopArguments(int count)
        {
            if (count == 0)
            {
                return k_EmptyArguments;
            }
            
            var arguments = new DataValue[count];
            for (int i = count - 1; i >= 0; --i)
            {
                arguments[i] = executionStack.Pop();
            }

            return arguments;
        }
        
        /// <summary>
        /// Each named argument was pushed as its name string followed by its value, so the value
        /// pops first. If a name repeats, the pair pushed first wins, since it is popped and stored
        /// last.
        /// </summary>
        private Dictionary<string, DataValue> PopNamedArguments(int count)
        {
            if (count == 0)
            {
                return k_EmptyNameArguments;
            }
            
            var arguments = new Dictionary<string, DataValue>();
            for (int i = 0; i < count; ++i)
            {
                var argument = executionStack.Pop();
                var name = executionStack.Pop();
                arguments[name.GetString()] = argument;
            }

            return arguments;
        }
        
        /// <summary>
        /// Expects, from bottom to top: positional arguments, their count, name/value pairs, then
        /// the pair count. For f(1, 2, x = 3) that is 1, 2, 2, "x", 3, 1. The top 1 gives one pair
        /// (3 under "x"), then the count 2 gives arguments [1, 2].
        /// </summary>
        private void FunctionCall(string functionName, IContext context)
        {
            if (context == null)
            {
                throw new NotImplementedException("Context not valid");
            }
            
            var namedArgCount = executionStack.Pop();
            
            var namedArguments = PopNamedArguments(namedArgCount.GetInt());
            
            var argCount = executionStack.Pop();
            var arguments = PopArguments(argCount.GetInt());

            // A false return from the context means no such function, and it is turned into an
            // exception.
            if (context.CallFunction(functionName, arguments, namedArguments, out var value))
            {
                executionStack.Push(value);
                return;
            }
            
            throw new System.EntryPointNotFoundException($"Couldn't find function {functionName}");
        }
        
        /// <summary>
        /// Same stack layout as FunctionCall, with the target object pushed last, so it is popped
        /// before the counts.
        /// </summary>
        private void MethodCall(string functionName, IContext context)
        {
            if (context == null)
            {
                throw new NotImplementedException("Context not valid");
            }

            var lhs = executionStack.Pop();
            var namedArgCount = executionStack.Pop();
            
            var namedArguments = PopNamedArguments(namedArgCount.GetInt());
            var argCount = executionStack.Pop();
            var arguments = PopArguments(argCount.GetInt());

            
            if (context.CallMethod(lhs, functionName, arguments, namedArguments, out var value))
            {
                executionStack.Push(value);
                return;
            }
            
            throw new System.EntryPointNotFoundException($"Couldn't find function {functionName}");
        }

        /// <summary>
        /// Pops size elements back into their pushed order and pushes one array built from them. A
        /// size of 0 uses the shared empty argument array.
        /// </summary>
        private void CreateArrayDefinition(int size)
        {
            var argCount = PopArguments(size);
            executionStack.Push(DataValue.ComposeArray(argCount));
        }

        /// <summary>
        /// The index is on top with the array below it, matching NodeArrayAccess.Compile.
        /// </summary>
        private void ResolveArrayIndex()
        {
            var indexValue = executionStack.Pop();
            var array = executionStack.Pop();
            var index = indexValue.GetInt();
            executionStack.Push(array.GetArrayValueAtIndex(index));
        }

        /// <summary>
        /// Pops index, array, then the assigned value, the reverse of
        /// NodeArrayAccessAssign.Compile. A Float index stores by position, a String index stores
        /// by key, and any other type stores nothing. In every case the value is still reset and
        /// pushed as the result.
        /// </summary>
        private void ArrayIndexAssign()
        {
            var indexValue = executionStack.Pop();
            var array = executionStack.Pop();
            var assignedValue = executionStack.Pop();

            if (indexValue.GetDataType() == DataType.Float)
            {
                var index = indexValue.GetInt();
                array.SetArrayValueAtIndex(index, assignedValue);
            }
            else if (indexValue.GetDataType() == DataType.String)
            {
                var indexString = indexValue.GetString();
                array.SetDictionaryValue(indexString, assignedValue);
            }

            assignedValue.ResetData();
            executionStack.Push(assignedValue);
        }
        
        /// <summary>
        /// Drops the shared runtime and its stack and makes a new one. Through the constructor,
        /// this also sets the shared None value back to None.
        /// </summary>
        public static void Clear()
        {
            sharedRuntimeInstance = new ExpressionRuntime();
        }
        
        /// <summary>
        /// Runs on the shared instance, so every caller of this method uses the same stack.
        /// </summary>
        public static DataValue Execute(CompiledExpression compiled, IContext context = null)
        {
            return sharedRuntimeInstance.ExecuteWithInstance(compiled, context);
        }
    }
}
