/*
 * Holds the jukebox track list as a ScriptableObject. Each track has data set in the editor plus
 * runtime audio data and a length. Each TrackInfo works out its own visibility by checking
 * semicolon-separated unlock names against UnlockSystem.Instance, and answers looping questions
 * from its audio data's loop and end values. UpdateTrackLockState must run before Unlocked is
 * read, since nothing else sets it.
 */
using System;
using UnityEngine;
using UnityPS;

public class JukeBoxTrackListInfo : ScriptableObject {
    [Serializable]
    public class TrackInfo : ISerializationCallbackReceiver {
        // Editor populated variable
        public string TrackName;
        public string TrackArtist;
        /// <summary>
        /// Each unlock-name field holds names separated by ';'; an empty field means that stage is
        /// skipped.
        /// </summary>
        public string ShowUnlockName = string.Empty;
        public string HideUnlockName = string.Empty;
        public string ReshowUnlockName = string.Empty;
        public string TriggerUnlockName = string.Empty;
        /// <summary>
        /// ShouldLoop returns false once loopsCompleted reaches this value; with 2, looping is
        /// allowed at counts 0 and 1.
        /// </summary>
        public int LoopCount = 2;
        /// <summary>
        /// Seconds before Length over which JukeboxPlayer fades the volume down.
        /// </summary>
        public float TrackFadeout = 5f;

        // Non Editor variable
        [HideInInspector]
        public uint TrackId;
        public SpriteAssetBundleRef TrackImageRef;
        public string TrackDefinition;
#pragma warning disable CS0649 // Field 'TrackInfo.PlayAudioData' is never assigned to, and will always have its default value null
        [HideInInspector]
        public RenpyParser.RenpyAudioData PlayAudioData;
        [HideInInspector]
        public float Length;
        [HideInInspector]
#pragma warning restore CS0649 // Field 'TrackInfo.PlayAudioData' is never assigned to, and will always have its default value null
        public bool Unlocked { get; private set; }

        /// <summary>
        /// FNV-1a hash of the name, so equal names always give equal ids.
        /// </summary>
        public static uint GetTrackID(string trackName) {
            return HashUtility.FNV_1a(trackName);
        }

        /// <summary>
        /// Parses the audio data's loop value; returns false when it is not a float.
        /// </summary>
        public bool GetStartLoopTime(out float loopStart) {
            string loopTimeStr = PlayAudioData.GetLoop(SimpleExpressionEngine.NullContext.Null);
            return float.TryParse(loopTimeStr, out loopStart);
        }

        public bool ShouldLoop(int loopsCompleted, float currentTime, float clipLength) {
            // Loop only X amount of times
            if(loopsCompleted >= LoopCount) {
                return false;
            }

            // If the audio has an end set this is where we jump back to start on the loop
            // otherwise we just wait for the audio clip to finish completly and jump back to the beginning
            float loopEnd;
            string loopTimeStr = PlayAudioData.GetTo(SimpleExpressionEngine.NullContext.Null);
            // Without a parseable end value, looping waits for the whole clip; for example, with
            // clipLength 90 the track loops at currentTime 90.
            if (!float.TryParse(loopTimeStr, out loopEnd)) {
                loopEnd = clipLength;
            }
            
            return currentTime >= loopEnd;
        }

        public void OnBeforeSerialize() {
            // Ensure unity serialization/deserialization process doesn't destory the HideInspector assets
        }

        public void OnAfterDeserialize() {
            // Ensure that unity doesn't destroy the playdata during deserialization
        }

        /// <summary>
        /// Returns the latest CompletionTime among the show unlocks when all of them are unlocked,
        /// so times of 100 and 250 give 250. Returns 0 when ShowUnlockName is empty or any name is
        /// still locked.
        /// </summary>
        public long GetUnlockCompletionTime() {
            if(String.IsNullOrEmpty(ShowUnlockName)) {
                return 0;
            }
            bool allUnlocked = true;
            long maxTime = 0;
            foreach (string reqUnlockName in ShowUnlockName.Split(';')) {
                
                if (!UnlockSystem.Instance.HasUnlocked(reqUnlockName)) {
                    allUnlocked = false;
                    break;
                } else {
                    UnlockInfo unlockInfo = UnlockSystem.Instance.GetUnlockInfo(reqUnlockName);
                    // An unlocked name with no info or no progress still counts as unlocked but
                    // adds nothing to maxTime.
                    UnlockSystem.UnlockProgress progressInfo = (unlockInfo ? UnlockSystem.Instance.GetUnlockProgress(unlockInfo.ID) : null);

                    if(progressInfo != null) {
                        // Per unlock, the timestamp will be defined - the track will be considered unlocked when 
                        // it's last unlock time stamp has been reached
                        if(progressInfo.CompletionTime > maxTime) {
                            maxTime = progressInfo.CompletionTime;
                        }
                    }
                }
            }

            if (allUnlocked) {
                return maxTime;
            }

            return 0;
        }

        /// <summary>
        /// Three stages decide Unlocked. First, every show name must be unlocked. Second, a shown
        /// track is hidden once every hide name is unlocked. Third, a hidden or never-shown track
        /// reappears once every reshow name is unlocked. For example, if the show and hide names
        /// are unlocked but the reshow names are not, the track stays locked.
        /// </summary>
        public void UpdateTrackLockState() {
            bool unlocked = true;
            if (!String.IsNullOrEmpty(ShowUnlockName)) {
                foreach (string reqUnlockName in ShowUnlockName.Split(';')) {
                    if (!UnlockSystem.Instance.HasUnlocked(reqUnlockName)) {
                        unlocked = false;
                    }
                }
            }

            if (unlocked && !String.IsNullOrEmpty(HideUnlockName)) {
                unlocked = false;
                foreach (string reqUnlockName in HideUnlockName.Split(';')) {
                    if (!UnlockSystem.Instance.HasUnlocked(reqUnlockName)) {
                        unlocked = true;
                    }
                }
            }

            if (!unlocked && !String.IsNullOrEmpty(ReshowUnlockName)) {
                unlocked = true;
                foreach (string reqUnlockName in ReshowUnlockName.Split(';')) {
                    if (!UnlockSystem.Instance.HasUnlocked(reqUnlockName)) {
                        unlocked = false;
                    }
                }
            }

            Unlocked = unlocked;
        }
    }

    public TrackInfo[] TrackList;
}
