/*
 * Shows a loading bar while a scene loads. Start sizes the black bars, turns on bloom in the
 * global post-process profile, then starts a coroutine that loads initialLoadScene asynchronously
 * and updates the fill bar each frame. The bar snaps to whole pattern steps using divStep, so
 * Start must set divStep before the coroutine runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.PostProcessing;
using RenPyParser;
using RenPyParser.Screens;

public class InitialLoadCanvas : MonoBehaviour
{
    public BlackBarController blackBarController;
    public string initialLoadScene;
    public RectTransform fillbarParent;
    public Image fillbar;
    private const float PATTERN_WIDTH = 18f;
    private float divStep;
    public PostProcessVolume globalPostProcessVolume;

    // Use this for initialization
    void Start ()
    {
        int a, b;
        blackBarController.RefreshBlackBars(out a, out b, true);

        // Fraction of the bar that one 18-unit pattern covers; a 360-wide parent holds 20
        // patterns, so divStep is 0.05.
        divStep = 1 / (fillbarParent.sizeDelta.x / PATTERN_WIDTH);
        SetPPSettings();

        StartCoroutine(LoadRoutine());
    }

    private void SetPPSettings()
    {
        globalPostProcessVolume.enabled = true;
        // Edits the shared profile asset itself, so these overrides, and the blur one below,
        // affect every volume that uses that profile.
        Bloom bloomSettings = globalPostProcessVolume.sharedProfile.GetSetting<Bloom>();
        bloomSettings.enabled.Override(true);
        bloomSettings.intensity.Override(4.0f);
        bloomSettings.threshold.Override(0.65f);
        bloomSettings.diffusion.Override(4.0f);
        bloomSettings.fastMode.Override(true);

        Blur blurSetting = globalPostProcessVolume.sharedProfile.GetSetting<Blur>();
        blurSetting.enabled.Override(false);
    }

    private IEnumerator LoadRoutine()
    {
        // Wait one frame
        yield return null;

        var loadOp = SceneManager.LoadSceneAsync(initialLoadScene);
        float minProgress = 0f;
        while (!loadOp.isDone)
        {
            if (loadOp.progress > minProgress)
            {
                minProgress = loadOp.progress;
            }
            SetLoadBarProgress(minProgress);
            yield return null;
        }
    }

    private void SetLoadBarProgress(float progress)
    {
        // Snaps to whole patterns: with divStep 0.05, progress 0.43 gives round(8.6) = 9, so the
        // bar shows 0.45.
        fillbar.fillAmount = (Mathf.Round(progress / divStep) * divStep);
    }
}
