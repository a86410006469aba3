/*
 * Calls a named method on the value of an object expression, with positional and named arguments.
 * Eval computes the object, then the positional arguments left to right, then the named ones, and
 * asks IContext.CallMethod; a false return throws. Compile lays the same pieces onto the stack in
 * the exact order ExpressionRuntime.MethodCall pops them back, but it computes the object after
 * all arguments.
 */
using System;
using System.Collections.Generic;

namespace SimpleExpressionEngine
{
    public class NodeClassMethodCall : Node
    {
        string _functionName;
        Node[] _arguments;
        Node _classObjectNode;
        Dictionary<string, Node> _namedArguments;

        public NodeClassMethodCall(string functionName, Node[] arguments, Dictionary<string, Node> namedArguments, Node classObjectNode)
        {
            _functionName = functionName;
            _arguments = arguments;
            _classObjectNode = classObjectNode;
            _namedArguments = namedArguments;
        }

        public override DataValue Eval(IContext ctx)
        {
            var lhs = _classObjectNode.Eval(ctx);
            
            var argCount = _arguments.Length;
            
            var dataValueArray = new DataValue[argCount];
            for (int i = 0; i < _arguments.Length; ++i)
            {
                dataValueArray[i] = _arguments[i].Eval(ctx);
            }

            // Stays null when there are no named arguments; the compiled path passes an empty
            // dictionary instead.
            Dictionary<string, DataValue> namedArguments = null;
            if (_namedArguments != null && _namedArguments.Count > 0)
            {
                namedArguments = new Dictionary<string, DataValue>();
                foreach (var arg in _namedArguments)
                {
                    namedArguments[arg.Key] = arg.Value.Eval(ctx);
                }
            }
            
            if (ctx.CallMethod(lhs, _functionName, dataValueArray, namedArguments, out var value))
            {
                return value;
            }
            
            throw new System.EntryPointNotFoundException($"Couldn't find function {_functionName}");
        }

        public override void Compile(CompiledExpression expression)
        {
            for (int i = 0; i < _arguments.Length; ++i)
            {
                _arguments[i].Compile(expression);
            }

            // Counts are pushed as values so the runtime knows how many items to pop. The
            // positional count goes above the positional arguments.
            var argCountIndex = expression.AddConstantValue(_arguments.Length);
            expression.AddInstruction(InstructionType.LoadFloat, argCountIndex);

            var namedArgCount = 0;
            if (_namedArguments != null && _namedArguments.Count > 0)
            {
                namedArgCount = _namedArguments.Count;
                
                // Each pair is pushed as name then value, and the runtime pops the value first.
                foreach (var arg in _namedArguments)
                {
                    var nameIndex = expression.AddConstantValue(arg.Key);
                    expression.AddInstruction(InstructionType.LoadString, nameIndex);
                    
                    arg.Value.Compile(expression);
                }
            }
            
            var namedArgCountIndex = expression.AddConstantValue(namedArgCount);
            expression.AddInstruction(InstructionType.LoadFloat, namedArgCountIndex);
            // The object goes last so it is on top for the runtime to pop first. For obj.m(4, k =
            // 5) the stack reads, bottom to top: 4, 1, "k", 5, 1, obj.
            _classObjectNode.Compile(expression);
            var functionNameIndex = expression.AddConstantValue(_functionName);
            expression.AddInstruction(InstructionType.MethodCall, functionNameIndex);
        }
    }
}
