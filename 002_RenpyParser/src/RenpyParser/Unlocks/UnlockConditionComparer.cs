/*
 * Decides whether unlock conditions hold by reading a named value from a data provider and
 * comparing it with the condition's value according to that value's type. A stored value whose
 * type does not match the expected one, an unknown variable or an unsupported comparison all give
 * false. Always conditions pass without a lookup. Progress fractions exist only for numeric
 * Greater and GreaterEqual conditions.
 */
using System;
using RenPyParser.Unlocks;
using SimpleExpressionEngine;
using UnityEngine;

namespace RenPyParser.Unlocks{
    /// <summary>
    ///     For comparing whether an unlock condition is true or not
    /// </summary>
    public class UnlockConditionComparer{
        
        
        public static bool EvaluateCondition(UnlockInfo.UnlockCondition unlockCondition, UnlockSystem.IUnlockDataProvider unlockDataProvider){
            if(unlockCondition.Condition == UnlockInfo.UnlockCondition.ConditionType.Always) return true;
            
            if(unlockDataProvider.GetUnlockData(unlockCondition.VariableName, out DataValue contextValue)){
                var unlockValue = unlockCondition.Value;
                switch(unlockCondition.Value.Type){
                    case UnlockValue.ValueType.Number:
                        return CompareNumber(unlockCondition.Condition, unlockValue.NumberValue, contextValue);
                    case UnlockValue.ValueType.String:
                        return CompareString(unlockCondition.Condition, unlockValue.StringValue, contextValue);
                    case UnlockValue.ValueType.ListOfStrings:
                        return CompareListOfString(unlockCondition.Condition, unlockValue.SortedListOfStringsValue, contextValue);
                    case UnlockValue.ValueType.ListOfNumbers:
                        return CompareListOfNumbers(unlockCondition.Condition, unlockValue.SortedListOfNumbersValue, contextValue);
                    case UnlockValue.ValueType.LimitedListOfStrings:
                        return CompareLimitedListOfString(unlockCondition.Condition, unlockValue.SortedListOfStringsValue, unlockValue.MinimumAmount, contextValue);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false, with progress 0, for non-numeric conditions or when the variable is
        /// missing.
        /// </summary>
        public static bool TryCalculateProgressed(UnlockInfo.UnlockCondition unlockCondition, UnlockSystem.IUnlockDataProvider unlockDataProvider, out float progress){
            progress = 0.0f;
            var unlockValue = unlockCondition.Value;
            if(unlockDataProvider.GetUnlockData(unlockCondition.VariableName, out DataValue contextValue)){
                switch(unlockCondition.Value.Type){
                    case UnlockValue.ValueType.Number:
                        return TryProgressNumber(unlockCondition.Condition, unlockValue.NumberValue, contextValue, out progress);
                }
            }
            
            return false;
        }

        /// <summary>
        /// Gives the fraction done, capped at 1. Example: needing more than 10 with a value of 5
        /// gives 5 / 10.5 ≈ 0.48, while GreaterEqual 10 gives 0.5.
        /// </summary>
        static bool TryProgressNumber(UnlockInfo.UnlockCondition.ConditionType conditionType, float unlockValue, DataValue contextValue, out float progress){
            progress = 0.0f;
            if(contextValue.GetDataType() != DataType.Float) return false;
            var value = contextValue.GetFloat();
            switch(conditionType){
                case UnlockInfo.UnlockCondition.ConditionType.Greater:
                    progress = Mathf.Min(value / (unlockValue + 0.5f) , 1);
                    return true;
                case UnlockInfo.UnlockCondition.ConditionType.GreaterEqual:
                    progress = Mathf.Min(value / unlockValue , 1);
                    return true;
            }

            return false;
        }
        
        /// <summary>
        /// Equal uses Mathf.Approximately, so tiny float differences still match. Other condition
        /// types return false.
        /// </summary>
        static bool CompareNumber(UnlockInfo.UnlockCondition.ConditionType conditionType, float unlockValue, DataValue contextValue){
            if(contextValue.GetDataType() != DataType.Float) return false;
            var value = contextValue.GetFloat();
            switch(conditionType){
                case UnlockInfo.UnlockCondition.ConditionType.Equal:
                    return Mathf.Approximately(unlockValue, value);
                case UnlockInfo.UnlockCondition.ConditionType.Greater:
                    return value > unlockValue;
                case UnlockInfo.UnlockCondition.ConditionType.GreaterEqual:
                    return value >= unlockValue;
                case UnlockInfo.UnlockCondition.ConditionType.Less:
                    return value < unlockValue;
                case UnlockInfo.UnlockCondition.ConditionType.LessEqual:
                    return value <= unlockValue;
            }

            return false;
        }

        /// <summary>
        /// Equal is an exact string match. Contains tests whether the stored string includes the
        /// condition's string as an ordinal substring.
        /// </summary>
        static bool CompareString(UnlockInfo.UnlockCondition.ConditionType conditionType, string unlockValue, DataValue contextValue){
            if(contextValue.GetDataType() != DataType.String) return false;
            var value = contextValue.GetString();
            switch(conditionType){
                case UnlockInfo.UnlockCondition.ConditionType.Equal:
                    return unlockValue == value;
                case UnlockInfo.UnlockCondition.ConditionType.Contains:
                    return value.Contains(unlockValue);
            }
            
            return false;
        }

        /// <summary>
        /// Counts subset entries that appear in set and stops early once the minimum is reached.
        /// set is sorted in place, so the provider's array order changes. Duplicate subset entries
        /// each count. Example: subset {a, b, c}, set {c, a}, minimum 2 finds a and c and returns
        /// true.
        /// </summary>
        static bool Contains(string[] subset, string[] set, int containMinimum){
            if(set.Length < containMinimum) return false;
            Array.Sort(set);
            int found = 0;
            for(int i = 0; i < subset.Length && found < containMinimum; i++){
                if(Array.BinarySearch(set, subset[i]) >= 0){
                    found++;
                }
            }

            return found >= containMinimum;
        }
        
        /// <summary>
        /// Equal compares element by element in stored order without sorting. Contains needs every
        /// unlock entry to be present.
        /// </summary>
        static bool CompareListOfString(UnlockInfo.UnlockCondition.ConditionType conditionType, string[] unlockValue, DataValue contextValue){
            if(contextValue.GetDataType() != DataType.ObjectRef) return false;
            if(contextValue.GetObject() is not string[] value) return false;
            
            switch(conditionType){
                case UnlockInfo.UnlockCondition.ConditionType.Equal:
                    if(value.Length != unlockValue.Length) return false;
                    for(int i = 0; i < unlockValue.Length; i++){
                        if(unlockValue[i] != value[i]) return false;
                    }
                    return true;
                case UnlockInfo.UnlockCondition.ConditionType.Contains:
                    return Contains(unlockValue, value, unlockValue.Length);
            }

            return false;
        }

        /// <summary>
        /// Only Contains is supported, and the required count comes from the unlock value's
        /// MinimumAmount.
        /// </summary>
        static bool CompareLimitedListOfString(UnlockInfo.UnlockCondition.ConditionType conditionType, string[] unlockValue, int minimum, DataValue contextValue){
            if(contextValue.GetDataType() != DataType.ObjectRef) return false;
            if(contextValue.GetObject() is not string[] value) return false;
            return conditionType == UnlockInfo.UnlockCondition.ConditionType.Contains &&
                   Contains(unlockValue, value, minimum);
        }
        
        /// <summary>
        /// Walks both arrays in ascending order, so subset must already be sorted. Each set element
        /// is consumed at most once, so repeated subset values need repeats in set. Example: subset
        /// {1, 3} and set {3, 2, 1}, sorted to {1, 2, 3}, match 1, skip 2, match 3 and return true.
        /// </summary>
        static bool Contains(float[] subset, float[] set){
            if(set.Length < subset.Length) return false;
            Array.Sort(set);
            int setIndex = 0;
            for(int i = 0; i < subset.Length;){
                if(setIndex >= set.Length) return false;
                if(Mathf.Approximately(subset[i], set[setIndex])){
                    i++;
                }
                setIndex++;
            }

            return true;
        }
        
        /// <summary>
        /// Equal is order-sensitive and approximate per element. Contains requires every unlock
        /// number to be found.
        /// </summary>
        static bool CompareListOfNumbers(UnlockInfo.UnlockCondition.ConditionType conditionType, float[] unlockValue, DataValue contextValue){
            if(contextValue.GetDataType() != DataType.ObjectRef) return false;
            if(contextValue.GetObject() is not float[] value) return false;
            
            switch(conditionType){
                case UnlockInfo.UnlockCondition.ConditionType.Equal:
                    if(value.Length != unlockValue.Length) return false;
                    for(int i = 0; i < unlockValue.Length; i++){
                        if(!Mathf.Approximately(unlockValue[i], value[i])) return false; 
                    }
                    return true;
                case UnlockInfo.UnlockCondition.ConditionType.Contains:
                    return Contains(unlockValue, value);
            }

            return false;
        }
    }
}
