/*
 * Holds one expression value as a tagged union whose type field decides which of floatVal,
 * stringVal or objectRef is meaningful. Booleans are stored as the floats 1 and 0, and colors are
 * wrapped in SerializableColor. Arrays and dictionaries are held as object references and are read
 * or written element by element through ExpressionReflectionContext conversions. Strict getters
 * throw on a type mismatch, while GetBool, GetAsString and GetObject convert instead. Custom
 * ISerializable support writes the type plus a single "value" entry whose kind depends on that
 * type, and the deserialization constructor reads it back the same way.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.Serialization;

namespace SimpleExpressionEngine
{
    [System.Serializable]
    public struct DataValue : ISerializable
    {
        /// <summary>
        /// Selects which storage field is valid; ResetData changes only this tag and leaves the
        /// other fields holding stale data.
        /// </summary>
        private DataType type;
        private float floatVal;
        private string stringVal;
        private object objectRef;

        /// <summary>
        /// Calling a mutating method such as SetFloat directly on this readonly field acts on a
        /// copy, so the shared value stays an empty string.
        /// </summary>
        public static readonly DataValue EmptyString = new DataValue("");

        public DataValue(float value)
        {
            type = DataType.Float;
            floatVal = value;
            stringVal = string.Empty;
            objectRef = null;
        }

        public DataValue(string value)
        {
            type = DataType.String;
            stringVal = value;
            floatVal = 0.0f;
            objectRef = null;
        }

        public DataValue(bool value)
        {
            // A bool becomes a Float holding 1 or 0, so GetDataType reports Float and GetBool
            // reads it back by rounding.
            type = DataType.Float;
            floatVal = value ? 1.0f : 0.0f;
            stringVal = string.Empty;
            objectRef = null;
        }

        public DataValue(Color obj)
        {
            type = DataType.ObjectRef;
            floatVal = 0.0f;
            stringVal = string.Empty;
            // Wrapping the color is what lets GetAsColor cast objectRef back to SerializableColor.
            objectRef = new SerializableColor(obj);
        }

        public DataValue(object obj)
        {
            type = DataType.ObjectRef;
            floatVal = 0.0f;
            stringVal = string.Empty;
            // A null reference is accepted here, which gives an ObjectRef value that GetBool
            // treats as false.
            objectRef = obj;
        }

        /// <summary>
        /// Deserialization constructor.
        /// Adapts the various fields of DataValue in regards to the values inside of SerializationInfo.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public DataValue(SerializationInfo info, StreamingContext context)
        {
            // The type is read first because it decides how "value" must be read; every field is
            // set to a default beforehand because a struct constructor must assign all fields
            // before it returns.
            type = (DataType)info.GetInt32("type");
            floatVal = 0.0f;
            objectRef = null;
            stringVal = string.Empty;
            switch (type)
            {
                case DataType.Float:
                // None shares the float path because GetObjectData writes floatVal for None as
                // well.
                case DataType.None:
                    floatVal = info.GetSingle("value");
                    break;
                case DataType.String:
                    stringVal = info.GetString("value");
                    break;
                case DataType.ObjectRef:
                    objectRef = info.GetValue("value", typeof(object));
                    break;
                default:
                    // An unrecognised type is only logged, and the value keeps its default fields
                    // instead of throwing.
                    Debug.LogError("invalid data type specified: " + type.ToString());
                    break;
            }
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        // this function is automatically invoked every time this instance is being serialized
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("type", type);
            switch (type)
            {
                case DataType.Float:
                case DataType.None:
                    info.AddValue("value", floatVal);
                    break;
                case DataType.String:
                    info.AddValue("value", stringVal);
                    break;
                case DataType.ObjectRef:
                    // A non-null object whose runtime type is serializable is written with that
                    // type; a null or non-serializable object writes the integer 0 instead, so
                    // reading it back yields a boxed int rather than the original object.
                    if (objectRef != null && objectRef.GetType().IsSerializable)
                    {
                        Type objectType = objectRef.GetType();
                        info.AddValue("value", objectRef, objectType);
                    }
                    else
                    {
                        if (objectRef != null)
                        {
                            Debug.LogError("failed to serialise object type: " + objectRef.GetType());
                        }
                        info.AddValue("value", 0);
                    }
                    break;
                default:
                    Debug.LogError("invalid data type specified: " + type.ToString());
                    break;
            }
        }

        public DataValue Clone()
        {
            // A field-by-field copy: objectRef is shared, so an array or dictionary held here
            // stays the same instance in both copies.
            return new DataValue()
            {
                type = this.type,
                floatVal = this.floatVal,
                stringVal = this.stringVal,
                objectRef = this.objectRef,
            };
        }

        /// <summary>
        /// Each type has its own truth rule: a string is true when non-empty, None is false, and an
        /// object is true when non-null. A Float, and any other tag such as Unknown, is rounded
        /// first, so 0.4 gives false and 0.6 gives true.
        /// </summary>
        public bool GetBool()
        {
            if (type == DataType.String)
                return !string.IsNullOrEmpty(stringVal);

            if (type == DataType.None)
                return false;

            if (type == DataType.ObjectRef)
                return objectRef != null;

            return Mathf.RoundToInt(floatVal) != 0;
        }

        public float GetFloat()
        {
            // Strict check: a value built from a bool passes, because it is stored as Float.
            if (type != DataType.Float)
                throw new Exception(string.Format("Requesting float but type is {0}", type));
            
            return floatVal;
        }

        public int GetInt()
        {
            if (type != DataType.Float)
                throw new Exception(string.Format("Requesting int but type is {0}", type));

            // Rounds rather than truncates, so 2.6 gives 3.
            return Mathf.RoundToInt(floatVal);
        }

        public string GetString()
        {
            if (type != DataType.String)
                throw new Exception(string.Format("Requesting string but type is {0}", type));

            return stringVal;
        }

        public string GetAsString()
        {
            switch (type)
            {
                case DataType.String:
                    return stringVal;
                case DataType.Float:
                    // float.ToString uses the current culture, so 1.5 can come out as "1,5" on
                    // some systems.
                    return floatVal.ToString();                    
                case DataType.ObjectRef:
                    // Convert.ToString returns an empty string when objectRef is null.
                    return Convert.ToString(objectRef);
                case DataType.None:
                    return "None";
                default:
                    throw new Exception(string.Format("Requesting as string but type is {0}", type));
            }
        }

        public Color GetAsColor()
        {
            if (type == DataType.ObjectRef)
                return ((SerializableColor)objectRef).Color;
            if (type == DataType.String)
            {
                // The parse result is ignored, so an unparsable string returns the out value as
                // is; "#FF0000" yields red.
                ColorUtility.TryParseHtmlString(GetString(), out var color);
                return color;
            }

            throw new Exception(string.Format("Requesting color but type is {0}", type));
        }

        public void ConvertToColor()
        {
            // Values that already hold a SerializableColor are left unchanged. Otherwise only a
            // String can convert, because GetAsColor throws for Float and None. As a mutating
            // struct method, this must be called on a variable, not on a copy.
            if (objectRef == null || !(objectRef is SerializableColor))
            {
                objectRef = new SerializableColor(GetAsColor());
                type = DataType.ObjectRef;
            }
        }

        public DataValue GetArrayValueAtIndex(int index)
        {
            if (type == DataType.ObjectRef)
            {
                // An ObjectRef that is not an Array skips this block and reaches the final throw.
                if(objectRef is Array array)
                {
                    if (array.Length > index && index >= 0)
                    {
                        object element = array.GetValue(index);
                        // A null element becomes an ObjectRef holding null, because
                        // ConvertToDataValue needs the element's runtime type.
                        if (element == null)
                            return new DataValue((object)null);
                        // Elements go through reflection conversion, so an int element comes back
                        // as a Float DataValue.
                        return ExpressionReflectionContext.ConvertToDataValue(element.GetType(), element);
                    }
                    else
                        throw new Exception(string.Format("Requesting array index {0} but array is size {1}", index, array.Length));
                }
            }
            else if (type == DataType.String)
            {
                // Indexing a string yields a one-character String value; an index outside the
                // string throws from the string indexer, not the formatted message.
                return new DataValue(GetString()[index].ToString());
            }

            throw new Exception(string.Format("Requesting array but type is {0}", type));
        }

        public void SetArrayValueAtIndex(int index, DataValue value)
        {
            if (type == DataType.ObjectRef)
            {
                if (objectRef is Array array)
                {
                    if (array.Length > index && index >= 0)
                    {
                        // The element is converted using the incoming value's own type, not the
                        // array's element type, so the array must accept that type. The array is
                        // shared by reference, so every copy of this DataValue sees the change.
                        object element = ExpressionReflectionContext.ConvertFromDataValue(value.GetSystemType(), value);
                        array.SetValue(element, index);
                        return;
                    }
                    else
                        throw new Exception(string.Format("Requesting array index {0} but array is size {1}", index, array.Length));
                        
                }
            }

            throw new Exception(string.Format("Requesting array but type is {0}", type));
        }

        public void SetDictionaryValue(string key, DataValue value)
        {
            if (type == DataType.ObjectRef)
            {
                if (objectRef is Dictionary<string, DataValue> dict)
                {
                    // Adds the key or overwrites an existing entry; only Dictionary<string,
                    // DataValue> is accepted.
                    dict[key] = value;
                    return;
                }
            }

            throw new Exception(string.Format("Requesting dictionary but type is {0}", type));
        }

        public object GetObject()
        {
            switch (type)
            {
                case DataType.String:
                    return stringVal;
                case DataType.Float:
                    // The float is boxed here; callers get an object, not a Float-tagged value.
                    return floatVal;
                case DataType.ObjectRef:
                    return objectRef;
                case DataType.None:
                    return null;
                default:
                    throw new Exception(string.Format("Requesting object but type is {0}", type));
            }
        }

        public bool IsObject<T>()
        {
            // Only ObjectRef values match, so a Float value never counts as IsObject<float>; only
            // an object slot holding a boxed float does.
            return (type == DataType.ObjectRef) &&
                    (objectRef is T);
        }

        public T GetObjectAs<T>()
        {
            if(type == DataType.ObjectRef)
            {
                // A cast to the wrong type throws InvalidCastException, and a null object with a
                // value-type T throws on unboxing.
                return (T)objectRef;
            }
            throw new Exception(string.Format("Requesting object but type is {0}", type));
        }



        public bool Equals(DataValue other)
        {
            // Values with the same tag are compared by kind. Two None values are always equal,
            // floats use exact equality, and strings use ordinal string equality.
            if(type == other.type)
            {
                if (type == DataType.None)
                    return true;

                if (type == DataType.Float)
                    return floatVal == other.floatVal;

                if (type == DataType.String)
                    return stringVal == other.stringVal;

                if (type == DataType.ObjectRef)
                {
                    var left = GetObject();
                    var right = other.GetObject();

                    // Two null references are equal, but a null against a non-null object is not.
                    if (left == null || right == null)
                        return left == right;

                    if (left.GetType() == right.GetType())
                    {
                        // Arrays of the same runtime type are compared element by element with
                        // Equals, so two separate int[] {1, 2} arrays compare equal. Arrays of
                        // different types fall through to reference Equals.
                        if (left.GetType().IsArray)
                        {
                            var left_array = left as Array;
                            var right_array = right as Array;

                            if ((left_array == null) || (right_array == null))
                                return false;

                            if (left_array.Length != right_array.Length)
                                return false;

                            for (int i = 0; i < left_array.Length; i++)
                            {
                                if (!left_array.GetValue(i).Equals(right_array.GetValue(i)))
                                    return false;
                            }

                            return true;
                        }                        
                    }
                    
                    return left.Equals(right);
                }
            }
            else if((type == DataType.Float && other.type == DataType.ObjectRef) || (type == DataType.ObjectRef && other.type == DataType.Float))
            {
                DataValue objVal;
                DataValue otherVal;
                if (type == DataType.ObjectRef)
                {
                    objVal = this; otherVal = other;
                }
                else
                {
                    objVal = other; otherVal = this;
                }

                if (objVal.IsObject<bool>())
                    return otherVal.GetBool() == objVal.GetObjectAs<bool>();
                else if (objVal.IsObject<float>())
                    return Mathf.Approximately(otherVal.floatVal, objVal.GetObjectAs<float>());
            }
            return false;
        }

        public void SetObject<T>(T obj)
        {
            // The other storage fields are left unchanged; only the tag decides which one is read.
            objectRef = obj;
            type = DataType.ObjectRef;
        }

        public void SetFloat(float value)
        {
            floatVal = value;
            type = DataType.Float;
        }

        public void SetString(string str)
        {
            stringVal = str;
            type = DataType.String;
        }

        public DataType GetDataType()
        {
            return type;
        }

        public Type GetSystemType()
        {
            switch (type)
            {
                case DataType.String:
                    return typeof(string);
                case DataType.Float:
                    return typeof(float);
                case DataType.ObjectRef:
                    // An ObjectRef holding null throws here, because GetType needs an instance.
                    return objectRef.GetType();
                default:
                    throw new Exception(string.Format("Requesting object type but data type is {0}", type));
            }
        }

        /// <summary>
        /// Builds a typed array when all arguments share one system type: three floats give
        /// float[3]. A float and a string give object[], and the scan stops at the first mismatch.
        /// No arguments give an empty object[]. A None argument throws from GetSystemType.
        /// </summary>
        public static DataValue ComposeArray(DataValue[] argVals)
        {
            Array listVals = null;
            if (argVals.Length == 0)
            {
                listVals = Array.CreateInstance(typeof(object), 0);
            }
            else
            {
                Type arrayElementType = null;
                for (int i = 0; i < argVals.Length; ++i)
                {
                    var itemType = argVals[i].GetSystemType();
                    if (arrayElementType == null)
                        arrayElementType = itemType;
                    else
                    {
                        if (itemType != arrayElementType)
                        {
                            arrayElementType = typeof(object); // Default to the probably wanted type
                            break;
                        }
                    }
                }

                listVals = Array.CreateInstance(arrayElementType, argVals.Length);
                for (int i = 0; i < argVals.Length; i++)
                {
                    // Elements are stored through GetObject, so floats are boxed, and values built
                    // from bools go in as 1 or 0.
                    listVals.SetValue(argVals[i].GetObject(), i);
                }
            }
            return new DataValue(listVals);
        }

        public void SetToNone()
        {
            // Clears every field, unlike ResetData, which changes only the tag.
            type = DataType.None;
            floatVal = 0.0f;
            stringVal = string.Empty;
            objectRef = null;
        }

        public bool IsNone()
        {
            return type == DataType.None;
        }

        public void ResetData()
        {
            // Marks the value as Unknown without clearing data: GetAsString and GetSystemType
            // throw for it, while GetBool still rounds the old floatVal.
            type = DataType.Unknown;
        }
    }
}
