/*
 * Cross-fades the image's material from its current second texture to a new one. OnEnable shifts
 * the old second texture into the first slot, then Update drives the blend value through a curve
 * over timeToLerp seconds.
 */
using UnityEngine;
using UnityEngine.UI;

public class CreditsImageSwap : MonoBehaviour
{
    public Texture newTexture;
    public Image image;

    public AnimationCurve lerpCurve;
    public float timeToLerp;

    Material material;
    float timer;

    public void OnEnable()
    {
        material = image.material;

        material.SetTexture("_Texture1", material.GetTexture("_Texture2"));
        material.SetTexture("_Texture2", newTexture);

        material.SetFloat("_LerpValue", 0);
        timer = 0;
    }

    public void Update()
    {
        // Updates stop once the timer passes timeToLerp; the last frame can evaluate the curve
        // slightly past 1.
        if (timer > timeToLerp)
            return;

        timer += Time.deltaTime;

        material.SetFloat("_LerpValue", lerpCurve.Evaluate(timer / timeToLerp));
    }
}
