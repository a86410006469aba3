/*
 * Defines the runtime control surface that script commands call into. It covers cameras, skip and
 * auto-forward state, per-channel audio, and jumps, rewinds and exits to the main menu or
 * launcher. It also covers showing and hiding images and the dialogue window, and switches for
 * dismissing, click-to-continue and the cursor. Audio calls take a Channel, so music, poem music
 * and sound are driven separately, and GetAudioPlaying and GetAudioPos read back what a channel
 * holds.
 */
using System.Collections.Generic;
using RenpyLauncher;
using RenPyParser;
using RenPyParser.VGPrompter.DataHolders;

namespace RenpyParser.ProxyLib
{
    public interface IContextControl
    {
        UnityEngine.Camera Camera { get; }
        UnityEngine.Camera OffScreenCamera { get; }

        bool IsQuitToMain { get; }

        bool IsSkipping { get; }
        bool IsSkipBeingHeld { get; }
        void ForceHeldSkipOff(bool value);
        bool IsAuto { get; }

        bool FirstDisplayCompleted { get; }
        void FirstDisplayComplete();

        void OpenGameMenu();

        /// <summary>
        /// fadein has no default, while fadeout in StopAudio defaults to 0, so stopping can be
        /// called with only the channel.
        /// </summary>
        void PlayAudio(RenpyAudioData data, Channel channel, float fadein);
        void StopAudio(Channel channel, float fadeout = 0f);
        
        void PauseAudio(Channel channel);
        void ResumeAudio(Channel channel);

        RenpyScreenManager GetScreenManager();

        void ClearMasterLayer();
        
        void SoftJump(string label);

        void SaveOnNextLine();
        bool ShouldSave();
        
        void HardJump(string label);
        void Rewind();
        /// <summary>
        /// reset defaults to false, so a plain QuitToMain() passes false.
        /// </summary>
        void QuitToMain(bool reset = false);
        void PopToLabel(string label);

        void Show(Show show);
        void Hide(Hide hide);

        void ImmediateWindowShow();
        void ImmediateWindowHide();

        /// <summary>
        /// This returns an IEnumerator, so it is meant to be run as a coroutine rather than called
        /// for a result.
        /// </summary>
        System.Collections.IEnumerator WithNone();

        RenpyChoiceEntryUI GetMenuInputSelected();

        bool IsExecutingPostLoad();

        void StopSkipping();

        bool IsInPoetryGame();

        void ReturnToLauncher();
        
        RenpyAudioData GetAudioPlaying(Channel channel);
        float GetAudioPos(Channel channel);

        void SetAutoForwardEnabled(bool enabled);

        void SetUserInterfaceCamera(RenpyCameraType camera);

        void SetDismissEnabled(bool enabled);
        void SetCTCEnabled(bool enabled);

        bool DismissEnabled{ get; }

        void ShowSkipAnim();
        void HideSkipAnim();

        string InterpolateText(string tointerpolate);
        void OnAutoload();
        void SetBlackBars(string top, string left, string bottom, string right);
        void SetBlackBarColor(UnityEngine.Color color);
        void GameLoaded();
        void SetCustomCursorEnabled(bool enabled);
    }

    /// <summary>
    /// SetUserInterfaceCamera takes one of these two values.
    /// </summary>
    public enum RenpyCameraType
    {
        Main,
        OffScreenRenderTarget
    }
}
