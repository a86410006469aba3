/*
 * Plays a timed overlay on a UI canvas as a chain of animations, each fading images and text and
 * running material-driven dissolves. OverlaySequence steps through its SequenceAnimation array one
 * at a time from its per-frame Update. Each SequenceAnimation keeps its own clock, creates a
 * full-canvas container on its first update and passes that clock to every Transformation and
 * Transition it owns. Those create their UI objects lazily under the container and drive them from
 * the shared time until they report completion. Once every animation is done, the callback given
 * to Init runs and the overlay's GameObject is destroyed.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace OverlaySequence
{
    /// <summary>
    /// One interpolated property change on the owning animation's clock: over the window from
    /// startTime to startTime + duration, the value moves from valueStart to valueEnd.
    /// </summary>
    [System.Serializable]
    public class Transform
    {
        public enum Type { Alpha, OffsetX, OffsetY }

        public float duration;
        public float startTime;
        public Type type;
        public float valueEnd;
        public float valueStart;

        /// <summary>
        /// True once time reaches the end of the window. A zero duration counts as complete as soon
        /// as time reaches startTime, so Transformation.Update uses valueEnd for it and never calls
        /// GetTimeValue.
        /// </summary>
        public bool Completed(float time)
        {
            if(time >= (startTime + duration))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Mathf.Lerp clamps the fraction to 0..1, so times outside the window return the end
        /// values. Example: startTime 1, duration 2, values 0 to 1, at time 2 gives (2 - 1) / 2 =
        /// 0.5.
        /// </summary>
        public float GetTimeValue(float time)
        {
            return Mathf.Lerp(valueStart, valueEnd, (time - startTime) / duration);
        }
    }

    [System.Serializable]
    public class StyledText
    {
        public Vector2 alignment;
        public Font font;
        public int fontSize;
        public string text;
        public Vector2 textboxSize;
        public Color color = Color.white;
    }

    [System.Serializable]
    public class StyledImage
    {
        public Sprite sprite;
        public bool preserveImageAspect = true;
        public Color spriteColor = Color.white;
    }

    /// <summary>
    /// Owns an optional image and an optional text and applies its transforms to both; each
    /// transform's value is written to whichever of the two has been created.
    /// </summary>
    [System.Serializable]
    public class Transformation
    {
        public StyledImage image;
        public StyledText text;
        public Transform[] transforms;

        /// <summary>
        /// Set once every transform has finished; after that Update returns at once, so the objects
        /// keep their final values.
        /// </summary>
        private bool complete;
        private GameObject imageObject;
        private UnityEngine.UI.Image imageUI;
        private GameObject textObject;
        private TextMeshProUGUI textUI;

        public bool Completed()
        {
            return complete;
        }

        /// <summary>
        /// Builds an Image that stretches to fill the parent with zero offsets. Scale is reset
        /// after SetParent because SetParent keeps the world scale by default.
        /// </summary>
        public void InitImage(UnityEngine.Transform canvas)
        {
            imageObject = new GameObject();
            imageObject.transform.SetParent(canvas);
            imageObject.transform.localPosition = -Vector3.forward;
            imageUI = imageObject.AddComponent<UnityEngine.UI.Image>();
            imageUI.sprite = image.sprite;
            imageUI.color = image.spriteColor;
            imageUI.preserveAspect = image.preserveImageAspect;
            imageUI.rectTransform.anchorMin = new Vector2(0f, 0f);
            imageUI.rectTransform.anchorMax = new Vector2(1f, 1f);
            imageUI.rectTransform.pivot = new Vector2(.5f, .5f);
            imageUI.rectTransform.offsetMin = new Vector2(0f, 0f);
            imageUI.rectTransform.offsetMax = new Vector2(0f, 0f);
            imageUI.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Creates a TextMeshProUGUI child with the configured text, colour and font size; as with
        /// the image, scale is reset to one after parenting.
        /// </summary>
        public void InitText(UnityEngine.Transform canvas)
        {
            textObject = new GameObject();
            textObject.transform.SetParent(canvas);
            textObject.transform.localPosition = -Vector3.forward;
            textUI = textObject.AddComponent<TextMeshProUGUI>();
            textUI.SetText(text.text);
            textUI.color = text.color;
            textUI.fontSize = text.fontSize;
            textUI.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// For Alpha transforms the value replaces the image colour's alpha while its RGB is kept.
        /// Returns without effect until InitImage has run.
        /// </summary>
        public void SetImageValue(float value, Transform.Type type)
        {
            if(imageUI == null)
            {
                return;
            }

            switch(type)
            {
                case Transform.Type.Alpha:
                    imageUI.color = new Color(imageUI.color.r, imageUI.color.g, imageUI.color.b, value);
                    break;
                case Transform.Type.OffsetX:
                case Transform.Type.OffsetY:
                    break;
            }
        }

        /// <summary>
        /// Same as SetImageValue but for the text colour; returns without effect when no text
        /// object was created.
        /// </summary>
        public void SetTextValue(float value, Transform.Type type)
        {
            if(textUI == null)
            {
                return;
            }

            switch(type)
            {
                case Transform.Type.Alpha:
                    textUI.color = new Color(textUI.color.r, textUI.color.g, textUI.color.b, value);
                    break;
                case Transform.Type.OffsetX:
                case Transform.Type.OffsetY:
                    break;
            }
        }

        public void Update(float time, UnityEngine.Transform canvas)
        {
            if(complete)
            {
                return;
            }

            // Objects are created on the first update regardless of transform start times, so they
            // appear at their configured colours until a transform begins. A missing sprite or an
            // empty text string means that part is never created.
            if(image != null && image.sprite != null && imageObject == null)
            {
                InitImage(canvas);
            }

            if(text != null && text.text != "" && textObject == null)
            {
                InitText(canvas);
            }

            int numberOfTransformsComplete = 0;

            // Transforms are applied in array order, so when two of the same type act in one
            // frame, the later one's value wins.
            for(int loop = 0; loop < transforms.Length; loop++)
            {
                if(transforms[loop].Completed(time) == false)
                {
                    // Transforms whose start time has not been reached yet are left alone.
                    if(time >= transforms[loop].startTime)
                    {
                        //Transformations
                        SetImageValue(transforms[loop].GetTimeValue(time), transforms[loop].type);
                        SetTextValue(transforms[loop].GetTimeValue(time), transforms[loop].type);
                    }
                }
                else
                {
                    // Finished transforms are counted and re-applied at valueEnd every frame,
                    // which also lands on the exact end value when a frame skips past the window.
                    numberOfTransformsComplete++;

                    //complete
                    SetImageValue(transforms[loop].valueEnd, transforms[loop].type);
                    SetTextValue(transforms[loop].valueEnd, transforms[loop].type);
                }
            }

            // With an empty transforms array this is 0 >= 0, so the transformation completes on
            // its first update.
            if(numberOfTransformsComplete >= transforms.Length)
            {
                complete = true;
            }
        }
    }

    /// <summary>
    /// Drives an image through a material: a shader parameter rises from 0 to 1 over duration,
    /// starting at startTime.
    /// </summary>
    [System.Serializable]
    public class Transition
    {
        public enum ShaderType { ImageDissolve, Dissolve }

        public float duration;
        public StyledImage image;
        public Material material;
        public float startTime;
        public Texture2D wipeTexture;

        private bool complete;
        private GameObject imageObject;
        private UnityEngine.UI.Image imageUI;
        /// <summary>
        /// Chosen in InitImage from the material's shader name.
        /// </summary>
        private ShaderType type;

        public bool Completed()
        {
            return complete;
        }

        public void InitImage(UnityEngine.Transform canvas)
        {
            imageObject = new GameObject();
            imageObject.transform.SetParent(canvas);
            imageObject.transform.localPosition = -Vector3.forward;
            imageUI = imageObject.AddComponent<UnityEngine.UI.Image>();
            imageUI.color = image.spriteColor;
            imageUI.sprite = image.sprite;
            imageUI.preserveAspect = image.preserveImageAspect;
            imageUI.rectTransform.anchorMin = new Vector2(0f, 0f);
            imageUI.rectTransform.anchorMax = new Vector2(1f, 1f);
            imageUI.rectTransform.pivot = new Vector2(.5f, .5f);
            imageUI.rectTransform.offsetMin = new Vector2(0f, 0f);
            imageUI.rectTransform.offsetMax = new Vector2(0f, 0f);
            imageUI.transform.localScale = Vector3.one;

            SetImageValue(0f);

            // The material is instantiated as a copy, so setting its parameters affects only this
            // image and not the shared asset.
            if(material != null)
            {
                imageUI.material = GameObject.Instantiate(material);

                // The shader name selects how SetImageValue drives the material; if neither name
                // matches, type keeps its current value.
                if(material.shader.name == "DDLC/SequenceDissolve")
                {
                    type = ShaderType.Dissolve;
                }
                else if(material.shader.name == "DDLC/SequenceImageDissolve" && wipeTexture != null)
                {
                    type = ShaderType.ImageDissolve;
                }
            }
        }

        /// <summary>
        /// Dissolve writes the value to _Alpha; ImageDissolve also binds wipeTexture as _AlphaTex
        /// and writes the value to _T.
        /// </summary>
        public void SetImageValue(float value)
        {
            if(imageUI == null || imageUI.material == null)
            {
                return;
            }

            if(type == ShaderType.Dissolve)
            {
                imageUI.material.SetFloat("_Alpha", value);
            }
            else if(type == ShaderType.ImageDissolve && wipeTexture != null)
            {
                imageUI.material.SetTexture("_AlphaTex", wipeTexture);
                imageUI.material.SetFloat("_T", value);
            }
        }

        public void Update(float time, UnityEngine.Transform canvas)
        {
            if(complete)
            {
                return;
            }

            if(image != null && image.sprite != null && imageObject == null)
            {
                InitImage(canvas);
            }

            // Example: startTime 1, duration 2, at time 1.5 the value is 0.25. With duration 0
            // this branch can never hold, so the division is not reached. The else branch writes
            // exactly 1 and marks completion even when time jumps past the window.
            if(time >= startTime && time < startTime + duration)
            {
                SetImageValue(Mathf.Lerp(0f, 1f, (time - startTime) / duration));
            }
            else if(time >= startTime + duration)
            {
                SetImageValue(1f);
                complete = true;
            }
        }
    }

    public class OverlaySequence : MonoBehaviour
    {
        public SequenceAnimation[] animations;

        /// <summary>
        /// Index of the animation currently playing; it only moves forward.
        /// </summary>
        private int iterator;
        private System.Action onComplete;

        /// <summary>
        /// Stores the callback and replaces animations with an empty array, so animations have to
        /// be assigned after Init for anything to play.
        /// </summary>
        public void Init(System.Action onCompleteAction)
        {
            onComplete = onCompleteAction;
            animations = new SequenceAnimation[0];
        }

        // Update is called once per frame
        void Update()
        {
            if (iterator < animations.Length)
            {
                animations[iterator].Update(transform);

                if (animations[iterator].GetState() == SequenceAnimation.State.Completed)
                {
                    // The finished animation stays on screen while the next plays; only the one
                    // two places back is destroyed. Example with 3 animations: finishing #1 sets
                    // iterator to 2 and destroys #0. Finishing #2 sets it to 3, which fails the
                    // bound, so #1 and #2 go when the whole object is destroyed, since their
                    // containers are its children.
                    iterator = iterator + 1;

                    if (iterator > 1 && iterator < animations.Length)
                    {
                        animations[iterator - 2].Destroy();
                    }
                }
            }
            else
            {
                // Reached once all animations are done; destroying the GameObject stops further
                // Update calls after this frame.
                if (onComplete != null)
                {
                    onComplete.Invoke();
                }

                Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// Runs its transformations and transitions together on one clock, then holds for a pause
    /// before reporting Completed. The state goes from Standby to Running, Waiting and Completed.
    /// </summary>
    [System.Serializable]
    public class SequenceAnimation
    {
        public enum State { Standby, Running, Waiting, Completed }

        public float animationEndtime;
        public float pauseDuration;
        public Transformation[] transformations;
        public Transition[] transitions;

        private GameObject animationObject;
        private State state;
        private float time;

        public void Destroy()
        {
            if (animationObject != null)
            {
                GameObject.Destroy(animationObject);
            }
        }

        public State GetState()
        {
            return state;
        }

        /// <summary>
        /// Creates a full-parent stretched container so every child image and text is laid out
        /// relative to the whole canvas.
        /// </summary>
        public void InitAnimation(UnityEngine.Transform canvas)
        {
            animationObject = new GameObject();
            animationObject.transform.SetParent(canvas);
            animationObject.transform.localPosition = Vector3.zero;
            animationObject.name = "Animation";

            RectTransform animRect = animationObject.AddComponent<RectTransform>();
            animRect.anchorMin = new Vector2(0f, 0f);
            animRect.anchorMax = new Vector2(1f, 1f);
            animRect.pivot = new Vector2(.5f, .5f);
            animRect.offsetMin = new Vector2(0f, 0f);
            animRect.offsetMax = new Vector2(0f, 0f);
            animationObject.transform.localScale = Vector3.one;

            state = State.Running;
        }

        public void Update(UnityEngine.Transform canvas)
        {
            if(state == State.Completed)
            {
                return;
            }

            // While waiting the clock keeps running, and the animation completes at
            // animationEndtime + pauseDuration on that clock, not measured from when the children
            // finished. Example: end 2, pause 1 completes once time reaches 3; if the children
            // finish after 3, it completes on the next frame.
            if(state == State.Waiting)
            {
                time += Time.deltaTime;

                if(time >= animationEndtime + pauseDuration)
                {
                    state = State.Completed;
                }

                return;
            }

            if(animationObject == null)
            {
                InitAnimation(canvas);
            }

            bool completed = true;

            // Walks to the longer of the two arrays, updating index-matched entries of each; any
            // unfinished child keeps the animation running.
            for (int loop = 0; loop < transformations.Length || loop < transitions.Length; loop++)
            {
                if (loop < transformations.Length)
                {
                    transformations[loop].Update(time, animationObject.transform);

                    if (transformations[loop].Completed() == false)
                    {
                        completed = false;
                    }
                }

                if (loop < transitions.Length)
                {
                    transitions[loop].Update(time, animationObject.transform);

                    if (transitions[loop].Completed() == false)
                    {
                        completed = false;
                    }
                }
            }

            if(completed)
            {
                state = State.Waiting;
            }

            // The clock advances after the children are updated, so the first frame is evaluated
            // at time 0.
            time += Time.deltaTime;
        }
    }
}
