/*
 * Mirrors JukeboxPlayer in a compact UI. Every frame, Update shows the current title, copies the
 * loop state to LoopToggle, swaps the play/pause sprites and, unless paused, moves the progress
 * bar. The play and skip handlers forward only while the JukeboxPlayer's own GameObject is active,
 * while ToggleLoop forwards regardless.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MiniPlayer : MonoBehaviour
{
    public GameObject ButtonContainer;

    public JukeboxPlayer JukeboxPlayer;

    /// <summary>
    /// Index 0 goes to the normal image and index 1 to the highlighted one, so each array needs at
    /// least two sprites.
    /// </summary>
    public Sprite[] PlaySprites;
    public Sprite[] PauseSprites;
    public Image NormalPlayPauseSprite;
    public Image HighlightPlayPauseSprite;

    public Toggle LoopToggle;

    public Slider CurrentTrackProgressBar;
    public TextMeshProUGUI CurrentTrackTitle;

    void ShowButtons() {
        ButtonContainer.SetActive(true);
    }

    void HideButtons() {
        ButtonContainer.SetActive(false);
    }

    public void Play() {
        // activeSelf reads only this object's own flag, not whether a parent is inactive.
        if (JukeboxPlayer.gameObject.activeSelf) {
            JukeboxPlayer.Play();
        }
    }

    public void SkipPrevious() {
        if (JukeboxPlayer.gameObject.activeSelf) {
            JukeboxPlayer.SkipBackward();
        }
    }

    public void SkipNext() {
        if (JukeboxPlayer.gameObject.activeSelf) {
            JukeboxPlayer.SkipForward();
        }
    }

    public void ToggleLoop(Toggle t) {
        JukeboxPlayer.SetLooping(t.isOn);
    }

    void SetPlayButtonsSprites(Sprite[] sprites) {
        // If either image is missing, the sprites are left unchanged.
        if(NormalPlayPauseSprite == null || HighlightPlayPauseSprite == null) {
            return;
        }

        NormalPlayPauseSprite.sprite = sprites[0];
        HighlightPlayPauseSprite.sprite = sprites[1];
    }

    void Update() {
        // Set the title and progress
        JukeBoxTrackListInfo.TrackInfo trackInfo = JukeboxPlayer.GetCurrentTrackEntry();
        if (trackInfo != null) {
            CurrentTrackTitle.SetText(trackInfo.TrackName);
        } else {
            CurrentTrackTitle.SetText(string.Empty);
        }
        JukeboxPlayer.CurrentTrack playerTrack = JukeboxPlayer.GetCurrentTrack();
        JukeboxPlayer.PlayerState playerState = JukeboxPlayer.GetPlayerState();

        // Sync the loop to the subbar
        if (JukeboxPlayer.LoopCurrentTrack != LoopToggle.isOn) {
            LoopToggle.isOn = JukeboxPlayer.LoopCurrentTrack;
        }

        // Check if we're not playing then Make the play buttonvalid
        if (!playerTrack.CurrentTrackValid() || playerState == JukeboxPlayer.PlayerState.Stopped) {
            // Returns early, so the progress bar keeps its last value while stopped.
            SetPlayButtonsSprites(PlaySprites);
            return;
        }
        else {
            if(playerState == JukeboxPlayer.PlayerState.Paused) {
                // Paused shows the play sprite, and playing shows the pause sprite.
                SetPlayButtonsSprites(PlaySprites);
            } else {
                SetPlayButtonsSprites(PauseSprites);
            }
        }

        // Update the progress
        if(playerState != JukeboxPlayer.PlayerState.Paused) {
            JukeBoxTrackListInfo.TrackInfo info = JukeboxPlayer.GetCurrentTrackEntry();
            float workingPos = JukeboxPlayer.GetCurrentTrackProgress();

            // Negative positions leave the bar unchanged.
            if (workingPos >= 0) {
                float progressValue = JukeboxApp.GetProgressBarValue(workingPos, info);
                CurrentTrackProgressBar.value = progressValue;
                // Trigger is called on every frame while progress stays at or above 0.95, not just
                // once.
                if (progressValue >= 0.95f && !string.IsNullOrEmpty(info.TriggerUnlockName)) {
                    UnlockSystem.Instance.Trigger(info.TriggerUnlockName, null);
                }
            }
        }
    }
}
