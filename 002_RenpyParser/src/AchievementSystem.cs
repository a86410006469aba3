// Reports completed unlocks as achievements; with no platform service here it logs them.
using UnityEngine;

namespace RenPyParser.Achievements
{
    public static class AchievementSystem
    {
        private static UnlockSystem s_UnlockSystem;

        /// <summary>
        /// Called on every Renpy.Initialize; subscribes once to the active unlock system.
        /// </summary>
        public static void Initialize()
        {
            if (UnlockSystem.Instance == null || s_UnlockSystem == UnlockSystem.Instance)
            {
                return;
            }

            s_UnlockSystem = UnlockSystem.Instance;
            s_UnlockSystem.OnUnlockCompletedEvent += OnUnlockCompleted;
        }

        private static void OnUnlockCompleted(UnlockInfo unlock)
        {
            Debug.Log("Achievement unlocked: " + unlock.Name);
        }
    }
}
