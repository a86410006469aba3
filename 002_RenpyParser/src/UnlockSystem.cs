/*
 * Tracks progress toward a configured set of unlocks and decides when each one completes. The
 * constructor indexes the unlocks by ID, by type and by trigger context, and gives each one a
 * progress record. Callers fire a trigger with a data provider; each matching unlock that is not
 * yet complete has its conditions tested, and passing all of them marks it complete and raises
 * events. Every completion also re-checks the unlocks listening to the UnlockCompleted context, so
 * one completion can set off others. Save and Load store the progress table together with the
 * desktop-box and jukebox counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using RenPyParser;
using RenPyParser.Unlocks;
using SimpleExpressionEngine;
using UnityEngine;

public class UnlockSystem
{
    /// <summary>
    /// Save writes this number first and Load compares against it, so a stream with any other
    /// version makes Load throw before reading any progress.
    /// </summary>
    private const int k_UnlockSystemSaveVersion = 1;

    private static UnlockSystem s_ActiveInstance;
    /// <summary>
    /// This stays null until Initialize has run, so callers must not use it earlier.
    /// </summary>
    public static UnlockSystem Instance
    {
        get { return s_ActiveInstance; }
    }

    /// <summary>
    /// Only the first call builds the instance; any later call is ignored, even if it passes a
    /// different array.
    /// </summary>
    public static void Initialize(UnlockInfo[] unlockInfos)
    {
        if (s_ActiveInstance == null)
        {
            s_ActiveInstance = new UnlockSystem(unlockInfos);
        }
    }

    public delegate void OnUnlockCompleted(UnlockInfo unlock);

    /// <summary>
    /// Raised when an unlock first passes all its conditions; the Recompleted event fires instead
    /// when Trigger targets an unlock that is already complete.
    /// </summary>
    public event OnUnlockCompleted OnUnlockCompletedEvent;
    public event OnUnlockCompleted OnUnlockRecompletedEvent;

    public delegate void OnUnlockProgressed(UnlockInfo unlock, float value);

    public event OnUnlockProgressed OnUnlockProgressedEvent;

    public float UnlockedPercentage
    {
        get
        {
            // Unlocks flagged IgnoreInCompletion are left out of both the count and the total. For
            // example, 10 unlocks with 2 ignored and 4 completed gives 4 / 8 * 100 = 50. The
            // ignored count is only set in Load, so before a load it is 0.
            return (float)m_UnlocksCompleted / (float)(m_Unlocks.Count - m_UnlocksIgnoredCompletion) * 100f;
        }
    }

    public interface IUnlockDataProvider
    {
        bool GetUnlockData(string variableName, out DataValue dataValue);
    }

    [Serializable]
    public class UnlockProgress
    {
        public bool Completed;
        public long CompletionTime;
        /// <summary>
        /// Holds one flag per condition, at the same index as UnlockConditions, and a passed
        /// condition stays true so later tests skip it.
        /// </summary>
        public bool[] Progress;
        /// <summary>
        /// Last progress fraction reported for the unlock, so that an unchanged value does not
        /// raise the progressed event again.
        /// </summary>
        public float LastProgress;
    }

    /// <summary>
    /// Data provider used for chained completion checks; it answers only "unlock_percentage", and
    /// any other name returns false with a default value.
    /// </summary>
    private class UnlockProgressDataProvider : IUnlockDataProvider
    {
        private readonly UnlockSystem m_UnlockSystem;

        public UnlockProgressDataProvider(UnlockSystem unlockSystem)
        {
            m_UnlockSystem = unlockSystem;
        }

        public bool GetUnlockData(string variableName, out DataValue dataValue)
        {
            if (variableName == "unlock_percentage")
            {
                dataValue = new DataValue(m_UnlockSystem.UnlockedPercentage);
                return true;
            }

            dataValue = new DataValue();
            return false;
        }
    }

    private Dictionary<uint, UnlockInfo> m_Unlocks;
    private Dictionary<UnlockInfo.UnlockType, List<UnlockInfo>> m_UnlocksByType;
    private Dictionary<UnlockInfo.UnlockContext, List<UnlockInfo>> m_UnlocksByContext;
    /// <summary>
    /// Keyed by unlock ID. Load replaces this whole table with the deserialized one.
    /// </summary>
    private Dictionary<uint, UnlockProgress> m_UnlockProgress;

    private int m_UnlocksCompleted;
    private int m_UnlocksIgnoredCompletion;

    private int m_DesktopBoxesDrawn;
    private float m_JukeboxTotalPlayTime;
    /// <summary>
    /// These flags stop the counter methods from triggering again during a session, and Load resets
    /// them to false.
    /// </summary>
    private bool m_BoxAchievementUnlocked;
    private bool m_JukeboxAchievementUnlocked;

    private UnlockProgressDataProvider m_UnlockProgressDataProvider;

    /// <summary>
    /// A null entry is logged and skipped, and Add throws if two unlocks share an ID. An unlock is
    /// listed once for each of its trigger contexts.
    /// </summary>
    private UnlockSystem(UnlockInfo[] unlockInfos)
    {
        m_Unlocks = new Dictionary<uint, UnlockInfo>();
        m_UnlocksByType = new Dictionary<UnlockInfo.UnlockType, List<UnlockInfo>>();
        m_UnlocksByContext = new Dictionary<UnlockInfo.UnlockContext, List<UnlockInfo>>();
        m_UnlockProgress = new Dictionary<uint, UnlockProgress>(unlockInfos.Length);

        m_UnlockProgressDataProvider = new UnlockProgressDataProvider(this);

        for (int i = 0; i < unlockInfos.Length; ++i)
        {
            var unlock = unlockInfos[i];

            if (unlock == null)
            {
                Debug.LogError(string.Format("There is a null Unlock at index {0} in the Unlock Configuration. Please fix this", i));
                continue;
            }

            m_Unlocks.Add(unlock.ID, unlock);

            if (!m_UnlocksByType.ContainsKey(unlock.Type))
            {
                m_UnlocksByType.Add(unlock.Type, new List<UnlockInfo>());
            }
            m_UnlocksByType[unlock.Type].Add(unlock);

            for (int j = 0; j < unlock.TriggerUnlockContexts.Count; ++j)
            {
                var triggerContext = unlock.TriggerUnlockContexts[j];
                if (!m_UnlocksByContext.ContainsKey(triggerContext))
                {
                    m_UnlocksByContext.Add(triggerContext, new List<UnlockInfo>());
                }
                m_UnlocksByContext[triggerContext].Add(unlock);
            }

            // The flag array is sized to the condition count, so condition i and Progress[i] refer
            // to the same thing.
            var unlockProgress = new UnlockProgress { Completed = false, Progress = new bool[unlock.UnlockConditions.Count] };
            m_UnlockProgress.Add(unlock.ID, unlockProgress);
        }
    }

    /// <summary>
    /// Returns true only when every condition has passed now or in an earlier call. With Never
    /// persistence no pass is recorded, so all conditions must pass within a single call.
    /// </summary>
    private bool TestUnlockConditions(UnlockInfo unlockInfo, IUnlockDataProvider unlockDataProvider)
    {
        var unlockProgress = m_UnlockProgress[unlockInfo.ID].Progress;

        bool allPassed = true;

        for (int i = 0; i < unlockInfo.UnlockConditions.Count; ++i)
        {
            if (!unlockProgress[i])
            {
                bool pass = UnlockConditionComparer.EvaluateCondition(unlockInfo.UnlockConditions[i], unlockDataProvider);
                if (pass)
                {
                    if (unlockInfo.Persistence != UnlockInfo.ProgressPersistence.Never)
                    {
                        unlockProgress[i] = true;
                    }
                }
                else
                {
                    allPassed = false;
                }
            }
        }

        float progressed;
        // The progressed event is raised only for an unlock that did not complete, has
        // TriggerProgressed set and has exactly one condition, and only when the progress value
        // has changed. A progress of 0.4 is reported as 40.
        if (!allPassed && unlockInfo.TriggerProgressed && unlockInfo.UnlockConditions.Count == 1 &&
            UnlockConditionComparer.TryCalculateProgressed(unlockInfo.UnlockConditions[0], unlockDataProvider, out progressed) &&
            !Mathf.Approximately(m_UnlockProgress[unlockInfo.ID].LastProgress, progressed))
        {
            m_UnlockProgress[unlockInfo.ID].LastProgress = progressed;
            if (OnUnlockProgressedEvent != null) { OnUnlockProgressedEvent(unlockInfo, progressed * 100f); }
        }

        return allPassed;
    }

    /// <summary>
    /// Resolves the name to its ID with UnlockInfo.GetUnlockId; an ID that matches no configured
    /// unlock is ignored.
    /// </summary>
    public void Trigger(string unlockName, IUnlockDataProvider unlockDataProvider)
    {
        uint unlockId = UnlockInfo.GetUnlockId(unlockName);
        Trigger(unlockId, unlockDataProvider);
    }

    public void Trigger(uint unlockId, IUnlockDataProvider unlockDataProvider)
    {
        UnlockInfo unlockInfo;
        if (m_Unlocks.TryGetValue(unlockId, out unlockInfo))
        {
            // An unlock that is already complete is not re-tested; it only raises the recompleted
            // event.
            if (HasUnlocked(unlockInfo.ID))
            {
                if (OnUnlockRecompletedEvent != null) { OnUnlockRecompletedEvent(unlockInfo); }
                return;
            }

            CheckIfUnlockCompleted(unlockInfo, unlockDataProvider);
        }
    }

    /// <summary>
    /// Tests each incomplete unlock of the given type, in configuration order. Already completed
    /// ones are skipped without raising any event.
    /// </summary>
    public void TriggerByType(UnlockInfo.UnlockType unlockType, IUnlockDataProvider unlockDataProvider)
    {
        List<UnlockInfo> unlockTypes;
        if (m_UnlocksByType.TryGetValue(unlockType, out unlockTypes))
        {
            for (int i = 0; i < unlockTypes.Count; ++i)
            {
                var unlock = unlockTypes[i];
                if (!HasUnlocked(unlock.ID))
                {
                    CheckIfUnlockCompleted(unlock, unlockDataProvider);
                }
            }
        }
    }

    /// <summary>
    /// Context version of TriggerByType; an unlock configured with several contexts is tested under
    /// each of them.
    /// </summary>
    public void TriggerByContext(UnlockInfo.UnlockContext contextName, IUnlockDataProvider unlockDataProvider)
    {
        List<UnlockInfo> unlockContexts;
        if (m_UnlocksByContext.TryGetValue(contextName, out unlockContexts))
        {
            for (int i = 0; i < unlockContexts.Count; ++i)
            {
                var unlock = unlockContexts[i];
                if (!HasUnlocked(unlock.ID))
                {
                    CheckIfUnlockCompleted(unlock, unlockDataProvider);
                }
            }
        }
    }

    private void CheckIfUnlockCompleted(UnlockInfo unlock, IUnlockDataProvider unlockDataProvider)
    {
        if (TestUnlockConditions(unlock, unlockDataProvider))
        {
            UnlockCompleted(unlock);
        }
    }

    /// <summary>
    /// The unlock is marked Completed before the event and before the chained context check. This
    /// way the nested TriggerByContext skips it and does not count it a second time.
    /// </summary>
    private void UnlockCompleted(UnlockInfo unlock)
    {
        var unlockProgress = GetUnlockProgress(unlock.ID);
        unlockProgress.Completed = true;
        // Stored as a UTC file time, which is what GetCompletedUnlocksSince compares against.
        unlockProgress.CompletionTime = DateTime.Now.ToFileTimeUtc();

        if (!unlock.IgnoreInCompletion)
        {
            m_UnlocksCompleted++;
        }

        if (OnUnlockCompletedEvent != null) { OnUnlockCompletedEvent(unlock); }

        // The internal provider lets percentage-based unlocks complete in turn. This can recurse
        // through UnlockCompleted once per newly completed unlock.
        TriggerByContext(UnlockInfo.UnlockContext.UnlockCompleted, m_UnlockProgressDataProvider);
    }

    public UnlockInfo GetUnlockInfo(string unlockName)
    {
        uint unlockId = UnlockInfo.GetUnlockId(unlockName);
        return GetUnlockInfo(unlockId);
    }

    public UnlockInfo GetUnlockInfo(uint unlockId)
    {
        UnlockInfo unlockInfo;
        if (m_Unlocks.TryGetValue(unlockId, out unlockInfo))
        {
            return unlockInfo;
        }
        return null;
    }

    public UnlockProgress GetUnlockProgress(string unlockName)
    {
        uint unlockId = UnlockInfo.GetUnlockId(unlockName);
        return GetUnlockProgress(unlockId);
    }

    public UnlockProgress GetUnlockProgress(uint unlockId)
    {
        UnlockProgress unlockProgress;
        if (m_UnlockProgress.TryGetValue(unlockId, out unlockProgress))
        {
            return unlockProgress;
        }
        return null;
    }

    public bool HasUnlocked(string unlockName)
    {
        uint unlockId = UnlockInfo.GetUnlockId(unlockName);
        return HasUnlocked(unlockId);
    }

    /// <summary>
    /// An ID with no progress record counts as not unlocked.
    /// </summary>
    public bool HasUnlocked(uint unlockId)
    {
        UnlockProgress unlockProgress;
        return m_UnlockProgress.TryGetValue(unlockId, out unlockProgress) &&
            unlockProgress.Completed == true;
    }

    /// <summary>
    /// Records that never completed keep CompletionTime 0, so they are left out for any time of 0
    /// or more.
    /// </summary>
    private List<uint> GetCompletedUnlocksSince(long time)
    {
        var unlockDates = new List<uint>();

        foreach (var unlock in m_UnlockProgress)
        {
            var unlockId = (uint)unlock.Key;
            if (unlock.Value.CompletionTime > time)
            {
                unlockDates.Add(unlockId);
            }
        }

        return unlockDates;
    }

    /// <summary>
    /// Clears the condition flags of RunOnly unlocks only; the Completed state and completion time
    /// are kept.
    /// </summary>
    public void OnNewPlaythroughStart()
    {
        foreach (var unlock in m_Unlocks)
        {
            if (unlock.Value.Persistence == UnlockInfo.ProgressPersistence.RunOnly)
            {
                var unlockProgress = GetUnlockProgress(unlock.Value.ID).Progress;
                if (unlockProgress != null)
                {
                    // clear progress
                    for (int i = 0; i < unlockProgress.Length; ++i)
                    {
                        unlockProgress[i] = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Load reads the values back in this exact order: version, progress table, box count, jukebox
    /// time.
    /// </summary>
    public void Save(Stream stream, IFormatter formatter)
    {
        formatter.Serialize(stream, k_UnlockSystemSaveVersion);
        formatter.Serialize(stream, m_UnlockProgress);
        formatter.Serialize(stream, m_DesktopBoxesDrawn);
        // The play time is cast to int, so fractions are dropped; for example 1234.7 is saved as
        // 1234.
        formatter.Serialize(stream, (int)m_JukeboxTotalPlayTime);
    }

    public void Load(Stream stream, IFormatter formatter)
    {
        var loadVersion = (int)formatter.Deserialize(stream);
        if (loadVersion != k_UnlockSystemSaveVersion)
        {
            throw new Exception(string.Format("UnlockSystem save version mis-match (file version {0} != build version {1})",
                loadVersion, k_UnlockSystemSaveVersion));
        }

        // Any entries in the file for IDs not in the current configuration stay in the table, but
        // the recount below skips them.
        m_UnlockProgress = (Dictionary<uint, UnlockProgress>)formatter.Deserialize(stream);

        // The ignored count is rebuilt from the configuration in the loop below.
        m_UnlocksIgnoredCompletion = 0;
        m_DesktopBoxesDrawn = (int)formatter.Deserialize(stream);
        m_JukeboxTotalPlayTime = (int)formatter.Deserialize(stream);
        // With these flags cleared, the next counter update past a threshold triggers again; if
        // the unlock is already complete, Trigger just raises the recompleted event.
        m_BoxAchievementUnlocked = false;
        m_JukeboxAchievementUnlocked = false;

        foreach (var unlock in m_Unlocks)
        {
            if (unlock.Value.IgnoreInCompletion)
            {
                m_UnlocksIgnoredCompletion++;
            }

            var unlockId = unlock.Value.ID;

            // Unlocks that are configured but absent from the saved data get a fresh, incomplete
            // progress record.
            if(!m_UnlockProgress.ContainsKey(unlockId))
            {
                var unlockProgress = new UnlockProgress { Completed = false, Progress = new bool[unlock.Value.UnlockConditions.Count] };
                m_UnlockProgress.Add(unlockId, unlockProgress);
            }
        }

        // The completed count is rebuilt from the loaded flags so that UnlockedPercentage matches
        // the loaded data.
        m_UnlocksCompleted = 0;
        foreach (var unlock in m_UnlockProgress)
        {
            if (unlock.Value.Completed && m_Unlocks.ContainsKey(unlock.Key) && !m_Unlocks[unlock.Key].IgnoreInCompletion)
            {
                ++m_UnlocksCompleted;
                Debug.Log("Already Completed Unlock: (uint) " + unlock.Key);
                UnlockInfo unlockInfo;
                if (m_Unlocks.TryGetValue(unlock.Key, out unlockInfo))
                {
                    Debug.Log("Unlock Info of Above Unlock:\n" +
                        "Display Name: " + unlockInfo.DisplayName + "\n" +
                        "Regular Name: " + unlockInfo.Name);
                }
            }
        }
    }

    /// <summary>
    /// The counter keeps increasing after the unlock. "draw_boxes" is triggered once per session,
    /// when the count reaches 50.
    /// </summary>
    public void IncrementDesktopBoxDrawCount()
    {
        m_DesktopBoxesDrawn++;
        if (m_BoxAchievementUnlocked)
        {
            return;
        }
        if (m_DesktopBoxesDrawn >= 50)
        {
            Trigger("draw_boxes", null);
            m_BoxAchievementUnlocked = true;
        }
    }

    /// <summary>
    /// The total keeps accumulating. "mixtape" is triggered once per session when the total first
    /// goes above 20 * 60 = 1200, in the same units as addTime.
    /// </summary>
    public void AddTotalJukeboxPlayTime(float addTime)
    {
        m_JukeboxTotalPlayTime += addTime;
        if (m_JukeboxAchievementUnlocked)
        {
            return;
        }
        if (m_JukeboxTotalPlayTime > 20 * 60)
        {
            Trigger("mixtape", null);
            m_JukeboxAchievementUnlocked = true;
        }
    }
}
