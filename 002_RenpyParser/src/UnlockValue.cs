/*
 * Holds one typed value for unlock configuration in Unity-serializable fields. Before
 * serialization, every field that does not belong to the chosen Type is cleared, so only the
 * matching field is stored. After deserialization, the list fields are copied into the Sorted
 * properties, which are not serialized themselves.
 */
using System;
using UnityEngine;

[Serializable]
public class UnlockValue : ISerializationCallbackReceiver
{
    public enum ValueType
    {
        String = 0,
        Number = 1,
        ListOfStrings = 2,
        ListOfNumbers = 3,
        LimitedListOfStrings = 4
    }

    public ValueType Type;

    public float NumberValue;
    public string StringValue;
    public string[] ListOfStringsValue;
    public float[] ListOfNumbersValue;
    public int MinimumAmount;

    public string[] SortedListOfStringsValue { get; private set; }

    public float[] SortedListOfNumbersValue { get; private set; }

    public void OnBeforeSerialize()
    {
        if (Type != ValueType.Number)
        {
            NumberValue = 0.0f;
        }

        if (Type != ValueType.String)
        {
            StringValue = null;
        }

        // LimitedListOfStrings keeps the string list as well, together with MinimumAmount.
        if (Type != ValueType.ListOfStrings && Type != ValueType.LimitedListOfStrings)
        {
            ListOfStringsValue = null;
        }

        if (Type != ValueType.ListOfNumbers)
        {
            ListOfNumbersValue = null;
        }

        if (Type != ValueType.LimitedListOfStrings)
        {
            MinimumAmount = 0;
        }
    }

    public void OnAfterDeserialize()
    {
        TrySort();
    }

    /// <summary>
    /// Each Sorted property is rebuilt as a same-order element copy of its list, or set to null
    /// when that list is null.
    /// </summary>
    private void TrySort()
    {
        SortedListOfStringsValue = null;
        if (ListOfStringsValue != null)
        {
            SortedListOfStringsValue = new string[ListOfStringsValue.Length];
            Array.Copy(ListOfStringsValue, SortedListOfStringsValue, ListOfStringsValue.Length);
        }

        SortedListOfNumbersValue = null;
        if (ListOfNumbersValue != null)
        {
            SortedListOfNumbersValue = new float[ListOfNumbersValue.Length];
            Array.Copy(ListOfNumbersValue, SortedListOfNumbersValue, ListOfNumbersValue.Length);
        }
    }
}
