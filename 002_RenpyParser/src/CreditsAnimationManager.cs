/*
 * Staggers the credits text animations. Awake turns the RectTransform's world corners into display
 * bounds. Each enable starts one coroutine per section; it waits out the section's start delay,
 * then starts that section's texts one after another, delayBetweenAnimations apart.
 */
using System;
using System.Collections;
using UnityEngine;

public class CreditsAnimationManager : MonoBehaviour
{
    [Serializable]

    public class AnimationSection
    {
        public CreditsAnimatedText[] animatedTexts;
        public AnimationCurve positionInCurve;
        public AnimationCurve positionOutCurve;

        public AnimationCurve alphaCurve;

        public float delayBetweenAnimations;
        public float delayBetweenLeaveAnimations;
        public float startDelay;

        public float timeToPositionIn;
        public float timeToPositionOut;
    }

    public AnimationSection[] animatedSection;

    public float timeForAnimation;

    Bounds displayBounds;

    public void Awake()
    {
        Vector3[] corners = new Vector3[4];
        GetComponent<RectTransform>().GetWorldCorners(corners);

        // Corners 0 and 2 are the bottom-left and top-right, which give the center and size.
        Vector3 center = (corners[0] + corners[2]) / 2f;
        Vector3 size = (corners[2] - corners[0]);

        displayBounds = new Bounds(center, size);
    }

    public void OnEnable()
    {
        foreach (var section in animatedSection)
        {
            StartCoroutine(StartAnimations(section));
        }
    }

    IEnumerator StartAnimations(AnimationSection section)
    {
        if (!Mathf.Approximately(section.startDelay, 0))
            yield return new WaitForSeconds(section.startDelay);

        for (int i = 0; i < section.animatedTexts.Length; i++)
        {
            // Each text gets the total time minus the start delay, its own start offset and a
            // leave offset that shrinks for later texts. For example, with a total of 20, start
            // delay 1, stagger 0.5, leave stagger 0.2 and 3 texts, the lengths are 18.4, 18.1 and
            // 17.8. The texts then end at 19.4, 19.6 and 19.8, leaving in order.
            section.animatedTexts[i].StartAnimation(displayBounds, section, timeForAnimation - section.startDelay - (i * section.delayBetweenAnimations) - ((section.animatedTexts.Length - i) * (section.delayBetweenLeaveAnimations)));
            yield return new WaitForSeconds(section.delayBetweenAnimations);
        }
    }
}
