// One unlock (achievement or reward) as the unlock system reads it: its name, kind, trigger contexts and conditions.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityPS;

public class UnlockInfo : ScriptableObject
{
    /// <summary>
    /// Unlocks triggered together by kind; Undefined ones are triggered by name. The number in a
    /// name is its value.
    /// </summary>
    public enum UnlockType
    {
        Undefined = 0,
        _06_POETRY_WORD = 6,
        _08_POETRY_FINISH = 8,
    }

    public enum UnlockContext
    {
        MainMenu,
        GameMenu,
        Save,
        Load,
        UnlockCompleted,
    }

    /// <summary>
    /// How long a passed condition stays passed: never, until a new playthrough, or for good.
    /// </summary>
    public enum ProgressPersistence
    {
        Never,
        RunOnly,
        Permanent,
    }

    [Serializable]
    public class UnlockCondition
    {
        public enum ConditionType
        {
            Always,
            Equal,
            Greater,
            GreaterEqual,
            Less,
            LessEqual,
            Contains,
        }

        public ConditionType Condition;
        public string VariableName;
        public UnlockValue Value;
    }

    public string Name;
    public string DisplayName;
    public UnlockType Type;
    public bool ShowNotification;
    public bool TriggerProgressed;
    public bool IgnoreInCompletion;
    public ProgressPersistence Persistence;
    public List<UnlockContext> TriggerUnlockContexts = new List<UnlockContext>();
    public List<UnlockCondition> UnlockConditions = new List<UnlockCondition>();

    public uint ID
    {
        get { return GetUnlockId(Name); }
    }

    public static uint GetUnlockId(string name)
    {
        return HashUtility.FNV_1a(name);
    }
}
