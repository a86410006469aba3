/*
 * Bridges expression values and .NET objects through reflection. Subclasses supply variable
 * lookup, assignment, free-function calls and the library objects used to bind FunctionRedirect
 * entries. Member reads and writes try a Dictionary<string, DataValue> entry first, then a public
 * field, then a public property. Method calls forward a dictionary's FunctionRedirect entry to its
 * target method. They reroute string receivers to CallFunction with a "string_" prefix, and
 * otherwise invoke the method by name, filling parameters positionally, then by name, then with
 * defaults. Values cross the boundary through ConvertToDataValue and ConvertFromDataValue, and
 * each call first runs the UpdateCurrentContextReference hook.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SimpleExpressionEngine
{
    public abstract class ExpressionReflectionContext : IContext
    {
        public abstract bool ResolveVariable(string name, out DataValue value);
        public abstract void SetVariable(string name, DataValue value);
        public abstract bool CallFunction(string name, DataValue[] arguments, Dictionary<string, DataValue> namedArgument, out DataValue outputValue);
        /// <summary>
        /// Supplies the candidate objects passed to FunctionRedirect.FixTarget when a redirect has
        /// no target yet.
        /// </summary>
        protected abstract object[] GetLibraryObjects();

        public static DataValue ConvertToDataValue(Type fieldType, object fieldValue)
        {
            // Type.GetTypeCode reports an enum by its underlying integer type, so enum values
            // become Floats too.
            switch (Type.GetTypeCode(fieldType))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    // Every numeric type is narrowed to float, so a long of 16777217 arrives as
                    // 16777216.
                    return new DataValue(Convert.ToSingle(fieldValue));
                case TypeCode.Boolean:
                    return new DataValue(Convert.ToBoolean(fieldValue));
                case TypeCode.String:
                    return new DataValue(Convert.ToString(fieldValue));
                default:
                    // Everything else, such as char, DateTime, Nullable types or arrays, is stored
                    // as an object reference.
                    return new DataValue(fieldValue);
            }
        }

        public static object ConvertFromDataValue(Type fieldType, DataValue dataValue)
        {
            switch (Type.GetTypeCode(fieldType))
            {
                case TypeCode.Byte:
                    // Integer targets are first rounded through GetInt, then converted; an
                    // out-of-range value, such as -1 for Byte, throws OverflowException.
                    return Convert.ToByte(dataValue.GetInt());
                case TypeCode.SByte:
                    return Convert.ToSByte(dataValue.GetInt());
                case TypeCode.UInt16:
                    return Convert.ToUInt16(dataValue.GetInt());
                case TypeCode.UInt32:
                    return Convert.ToUInt32(dataValue.GetInt());
                case TypeCode.UInt64:
                    return Convert.ToUInt64(dataValue.GetInt());
                case TypeCode.Int16:
                    return Convert.ToInt16(dataValue.GetInt());
                case TypeCode.Int32:
                    return Convert.ToInt32(dataValue.GetInt());
                case TypeCode.Int64:
                    return Convert.ToInt64(dataValue.GetInt());
                case TypeCode.Decimal:
                    return Convert.ToDecimal(dataValue.GetFloat());
                case TypeCode.Double:
                    return Convert.ToDouble(dataValue.GetFloat());
                case TypeCode.Single:
                    return Convert.ToSingle(dataValue.GetFloat());
                case TypeCode.Boolean:
                    // Any tag converts to bool through GetBool's rules, but a String target needs
                    // a String value because GetString throws otherwise.
                    return dataValue.GetBool();
                case TypeCode.String:
                    return dataValue.GetString();
            }

            // Other target types take the raw stored object, so a Float passed to an object
            // parameter arrives as a boxed float.
            object obj = dataValue.GetObject();
            return obj;
        }

        public bool ResolveAttribute(DataValue objDataValue, string name, out DataValue value)
        {
            // GetObject unwraps String and Float values too, so attributes resolve on
            // System.String: "abc" with "Length" gives the Float 3.
            object objRef = objDataValue.GetObject();
            return ResolveAttributeWithObject(objRef, name, out value);
        }

        public void SetAttribute(DataValue objDataValue, string name, DataValue value)
        {
            object objRef = objDataValue.GetObject();
            SetAttributeWithObject(objRef, name, value);
        }

        protected bool ResolveAttributeWithObject(object objRef, string name, out DataValue value)
        {
            Type type = objRef.GetType();
            
            if (objRef is Dictionary<string, DataValue> dict)
            {
                // A missing key does not return here; the lookup falls through to reflection on
                // the dictionary type, so "Count" gives the entry count.
                if (dict.TryGetValue(name, out value))
                    return true;
            }

            // GetField and GetProperty with only a name look up public members, both instance and
            // static.
            FieldInfo info = type.GetField(name);
            if (info != null)
            {
                var fieldType = info.FieldType;
                var fieldValue = info.GetValue(objRef);
                value = ConvertToDataValue(fieldType, fieldValue);
                return true;
            }

            PropertyInfo propertyInfo = type.GetProperty(name);
            if (propertyInfo != null)
            {
                var propertyType = propertyInfo.PropertyType;
                var propertyValue = propertyInfo.GetValue(objRef);
                value = ConvertToDataValue(propertyType, propertyValue);
                return true;
            }

            // Failure returns an Unknown-tagged value alongside false.
            value = new DataValue();
            value.ResetData();
            return false;
        }

        protected void SetAttributeWithObject(object objRef, string name, DataValue valueData)
        {
            Type type = objRef.GetType();
            
            if(objRef is Dictionary<string, DataValue> dict)
            {
                // A dictionary entry holding a FunctionRedirect acts like a setter: its function
                // is called with the assigned value as the only argument, and the result is
                // discarded.
                if(dict.TryGetValue(name, out var val) && val.IsObject<FunctionRedirect>())
                {
                    FunctionRedirect redirect = val.GetObjectAs<FunctionRedirect>();
                    if (redirect != null)
                    {
                        DataValue[] args = { valueData };
                        object target = redirect.target;
                        if (target == null)
                            target = redirect.FixTarget(GetLibraryObjects());

                        CallMethodWithObject(target, redirect.functionName, args, new Dictionary<string, DataValue>(), out var output);
                        return;
                    }
                }

                // Any other entry is stored or replaced, so assigning to a dictionary never throws
                // for an unknown name.
                dict[name] = valueData;
                return;
            }

            FieldInfo info = type.GetField(name);
            if (info != null)
            {
                var fieldType = info.FieldType;
                // The value is converted to the field's declared type first, so a Float assigned
                // to an int field is rounded.
                info.SetValue(objRef, ConvertFromDataValue(fieldType, valueData));
                return;
            }

            PropertyInfo propertyInfo = type.GetProperty(name);
            if (propertyInfo != null)
            {
                var propertyType = propertyInfo.PropertyType;
                propertyInfo.SetValue(objRef, ConvertFromDataValue(propertyType, valueData));
                return;
            }

            // A non-dictionary object with no matching public field or property rejects the
            // assignment.
            throw new System.IO.InvalidDataException("Unknown variable: '" + name + "'");
        }

        public bool CallMethod(DataValue objDataValue, string name, DataValue[] arguments, Dictionary<string, DataValue> namedArguments, out DataValue outputValue)
        {
            object objRef = objDataValue.GetObject();
            return CallMethodWithObject(objRef, name, arguments, namedArguments, out outputValue);
        }

        protected bool CheckParametersLengthCompatibility(ParameterInfo[] parametersInfo, DataValue[] arguments, Dictionary<string, DataValue> namedArguments)
        {
            // Fails when there are more positional arguments than parameters. Each parameter past
            // the positional ones must be named or optional: with M(float x, int y = 3), one
            // argument passes and three fail.
            if (parametersInfo.Length < arguments.Length)
                return false;
            
            if (parametersInfo.Length > arguments.Length)
            {
                for (int i = arguments.Length; i < parametersInfo.Length; ++i)
                {
                    // Named arguments are checked only for positions not already filled
                    // positionally, so a name that matches an earlier parameter is ignored.
                    if (namedArguments == null || !namedArguments.ContainsKey(parametersInfo[i].Name))
                    {
                        if (!parametersInfo[i].IsOptional)
                            return false;
                    }
                }
            }
            return true;
        }

        protected object[] ComposeReflectionParameters(ParameterInfo[] parametersInfo, DataValue[] arguments, Dictionary<string, DataValue> namedArguments)
        {
            object[] convertedArgs = new object[parametersInfo.Length];

            if (parametersInfo.Length > 0)
            {
                // Positional arguments are converted to each parameter's declared type; a
                // conversion failure, such as a Float for a string parameter, throws before any
                // call is made.
                for (int i = 0; i < arguments.Length; ++i)
                    convertedArgs[i] = ConvertFromDataValue(parametersInfo[i].ParameterType, arguments[i]);

                if (parametersInfo.Length > arguments.Length)
                {
                    for (int i = arguments.Length; i < parametersInfo.Length; ++i)
                    {
                        if(namedArguments != null && namedArguments.TryGetValue(parametersInfo[i].Name, out var value))
                            convertedArgs[i] = ConvertFromDataValue(parametersInfo[i].ParameterType, value);
                        else
                            convertedArgs[i] = Type.Missing;
                    }
                }
            }
            return convertedArgs;
        }

        /// <summary>
        /// Runs before every method and constructor call; it does nothing here, and subclasses can
        /// override it.
        /// </summary>
        protected virtual void UpdateCurrentContextReference()
        {
        }

        protected bool CallMethodWithObject(object objRef, string name, DataValue[] arguments, Dictionary<string, DataValue> namedArguments, out DataValue outputValue)
        {
            UpdateCurrentContextReference();

            if (objRef is Dictionary<string, DataValue> dict)
            {
                // Only a FunctionRedirect entry is forwarded, recursing into the target's method.
                // Any other key falls through to reflection on the dictionary itself, so
                // ContainsKey("x") works.
                if (dict.TryGetValue(name, out var val) && val.IsObject<FunctionRedirect>())
                {
                    FunctionRedirect redirect = val.GetObjectAs<FunctionRedirect>();
                    if (redirect != null)
                    {
                        object target = redirect.target;
                        if (target == null)
                            target = redirect.FixTarget(GetLibraryObjects());

                        return CallMethodWithObject(target, redirect.functionName, arguments, namedArguments, out outputValue);
                    }
                }
            }
            else if(objRef is string)
            {
                // The string becomes the first argument, so "abc".ToUpper() is sent as
                // CallFunction("string_ToUpper", ["abc"]), and reflection on System.String is
                // never tried.
                DataValue[] newArgs = new DataValue[arguments.Length + 1];
                newArgs[0] = new DataValue(objRef as string);
                Array.Copy(arguments, 0, newArgs, 1, arguments.Length);
                return CallFunction("string_"+name, newArgs, namedArguments, out outputValue);
            }

            // GetMethod by name alone throws AmbiguousMatchException when the type has overloads
            // of that name.
            MethodInfo info = objRef.GetType().GetMethod(name);
            if (info != null)
            {
                ParameterInfo[] parametersInfo = info.GetParameters();
                if (CheckParametersLengthCompatibility(parametersInfo, arguments, namedArguments))
                {
                    object[] convertedArgs = ComposeReflectionParameters(parametersInfo, arguments, namedArguments);

                    // Exceptions from the invoked method propagate wrapped in
                    // TargetInvocationException; unlike the constructor path, nothing is caught
                    // here.
                    object retValue = info.Invoke(objRef, convertedArgs);
                    if (retValue != null)
                        outputValue = ConvertToDataValue(retValue.GetType(), retValue);
                    else
                    {
                        // A void method or a null result still counts as success, with an
                        // Unknown-tagged output.
                        outputValue = new DataValue();
                        outputValue.ResetData();
                    }
                    return true;
                }
            }

            outputValue = new DataValue();
            outputValue.ResetData();
            return false;
        }

        protected bool CallConstructor(ConstructorInfo constructor, string name, DataValue[] arguments, Dictionary<string, DataValue> namedArguments, out DataValue outputValue)
        {
            UpdateCurrentContextReference();
            
            ParameterInfo[] parametersInfo = constructor.GetParameters();
            if (CheckParametersLengthCompatibility(parametersInfo, arguments, namedArguments))
            {
                // Argument conversion happens outside the try, so a conversion failure propagates
                // instead of being logged.
                object[] convertedArgs = ComposeReflectionParameters(parametersInfo, arguments, namedArguments);

                outputValue = new DataValue();
                outputValue.ResetData();

                try
                {
                    object retValue = constructor.Invoke(convertedArgs);
                    if (retValue != null)
                        outputValue = ConvertToDataValue(retValue.GetType(), retValue);
                }
                catch (Exception e)
                {
                    // The name is used only in this log message; the constructor to call is fixed
                    // by the constructor argument.
                    UnityEngine.Debug.LogError(string.Format("Exception while invoking the constructor for: {0} {1}", name, e));
                    return false;
                }

                return true;
            }

            outputValue = new DataValue();
            outputValue.ResetData();
            return false;
        }
    }
}
