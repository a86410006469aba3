/*
 * Plays a credits logo as a frame-by-frame sprite animation on this object's Image. A start method
 * loads its asset bundle synchronously, then runs a coroutine that steps through numbered frames
 * at fps. OnDisable unloads whichever bundles were started, and Awake must run first to set up the
 * Image and bundle holder.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using RenPyParser.AssetManagement;

public class ValviRioCreditsAnimation : MonoBehaviour
{
    private static readonly string PLUS_CREDITS = "pluscredits";
    private static readonly string BASE_CREDITS = "basecredits";
    private static readonly string[] PLUS_CREDITS_BUNDLE = new[] { PLUS_CREDITS };
    private static readonly string[] BASE_CREDITS_BUNDLE = new[] { BASE_CREDITS };

    public int startNumber;
    public int endNumber;
    public int fps;

    private Image image;
    private ActiveAssetBundles assetBundle;
    /// <summary>
    /// These flags record which bundles were requested, so OnDisable unloads only those.
    /// </summary>
    private bool baseLoaded;
    private bool plusLoaded;

    public void Awake()
    {
        image = GetComponent<Image>();
        assetBundle = new ActiveAssetBundles();
        baseLoaded = false;
        plusLoaded = false;
    }

    public void OnDisable()
    {
        if (plusLoaded)
        {
            assetBundle.UnloadBundles(PLUS_CREDITS_BUNDLE);
        }

        if (baseLoaded)
        {
            assetBundle.UnloadBundles(BASE_CREDITS_BUNDLE);
        }
    }

    public void StartBaseCreditAnimation()
    {
        baseLoaded = true;
        assetBundle.ApplyDesiredBundlesSync(BASE_CREDITS_BUNDLE);
        StartCoroutine(AnimateLogo(BASE_CREDITS, "Assets/DDLC/Art/images/plus_credits/basecredits/ValviRioWhite/wb5logo"));
    }

    public void StartPlusCreditAnimation()
    {
        plusLoaded = true;
        assetBundle.ApplyDesiredBundlesSync(PLUS_CREDITS_BUNDLE);
        StartCoroutine(AnimateLogo(PLUS_CREDITS, "Assets/DDLC/Art/images/plus_credits/pluscredits/ValviRio/gt5logo"));
    }

    private IEnumerator AnimateLogo(string bundle, string location)
    {
        // The range is inclusive, so 1 to 3 shows three frames, and none if startNumber exceeds
        // endNumber.
        for (int i = startNumber; i <= endNumber; i++)
        {
            // The frame number is padded to four digits, so 7 gives a path ending in
            // "logo0007.png".
            image.sprite = assetBundle.Load<Sprite>(bundle, location + i.ToString("D4") + ".png");
            // Each frame stays for 1/fps seconds, so 25 fps gives 0.04 seconds.
            yield return new WaitForSeconds(1f / fps);
        }
    }
}
