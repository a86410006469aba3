/*
 * Extends the UI Button so the text in its child TextMeshPro labels follows the current input
 * modality and can be re-localised. The first time each child label is processed, its text is
 * cached by instance id, and each later refresh rebuilds from that cached text. Input placeholder
 * tags are then removed for mouse input or replaced with controller glyphs. Start subscribes to
 * the input manager's modality event, and OnDestroy unsubscribes. State transitions of the
 * Selectable are also re-raised as a public event, which AppActionButtonExtensionColour uses.
 */
using UnityEngine.Events;
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>
    /// Serializable so listeners taking a state and an "instant" flag can be wired in the
    /// inspector.
    /// </summary>
    [System.Serializable]
    public class UnityEventSelectionState : UnityEvent<SelectableState, bool> { }

    [AddComponentMenu("UI/Button Extension", 31)]
    public class AppActionButtonExtension : Button
    {
        /// <summary>
        /// Read only in Start, so SetShouldRefresh must be called before Start to change which
        /// handler gets subscribed.
        /// </summary>
        [UnityEngine.SerializeField]
        private bool shouldRefresh = true;
        /// <summary>
        /// Remembered by RefreshLocalization so that later modality refreshes localise the same
        /// substring again.
        /// </summary>
        private string textToReplace;
        public UnityEventSelectionState onStateChanged
        {
            get { return m_OnStateChanged; }
        }

        [SerializeField]
        private UnityEventSelectionState m_OnStateChanged;
        private RenpyInputModality m_Modality;
        /// <summary>
        /// Original text of each child label, keyed by the label's GameObject instance id.
        /// Rebuilding from it keeps the placeholder tags available, because after one pass they
        /// would already be replaced or removed from the live text.
        /// </summary>
        Dictionary<int, string> m_stringLookup = new Dictionary<int, string>();

        public void SetShouldRefresh(bool value)
        {
            shouldRefresh = value;
        }

        private void Start()
        {
            // The guard limits the subscription to play mode.
            if (Application.isPlaying)
            {
                if (shouldRefresh)
                {
                    // The handler is subscribed and also run once immediately, so the text matches
                    // the modality that is current at start.
                    RenpyInputManager.Instance.ModalityChangedEvent += RefreshButtonText;
                    RefreshButtonText(RenpyInputManager.Instance.CurrentInputModality);
                }
                else
                {
                    RenpyInputManager.Instance.ModalityChangedEvent += SetSpriteAsset;
                    SetSpriteAsset(RenpyInputManager.Instance.CurrentInputModality);
                }
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The null check avoids touching the input manager if it has already been destroyed
            // during teardown. Removing both handlers is harmless because removing one that was
            // never added does nothing.
            if (Application.isPlaying && RenpyInputManager.Instance != null)
            {
                RenpyInputManager.Instance.ModalityChangedEvent -= RefreshButtonText;
                RenpyInputManager.Instance.ModalityChangedEvent -= SetSpriteAsset;
            }
        }

        // Set sprite asset only
        void SetSpriteAsset(RenpyInputModality newModality)
        {
            // Updates only the glyph sprite asset and leaves the text untouched, so placeholders
            // in it are not expanded.
            var textComponents = gameObject.GetComponentsInChildren<TextMeshProUGUI>();
            foreach (var text in textComponents)
            {
                text.spriteAsset = RenpyInputManager.Instance.TooltipTextObject.spriteAsset;
            }
        }

        void RefreshButtonText(RenpyInputModality newModality)
        {
            var textComponents = gameObject.GetComponentsInChildren<TextMeshProUGUI>();
            foreach (var text in textComponents)
            {
                // On the first visit to a label, its current text is stored as the original; on
                // later visits the stored original is used. Any text other code sets on the label
                // after that first visit is therefore overwritten by the original.
                string targetString = text.text;

                int id = text.gameObject.GetInstanceID();
                if (m_stringLookup.ContainsKey(id))
                {
                    targetString = m_stringLookup[id];
                }
                else
                {
                    m_stringLookup[id] = text.text;
                }

                text.spriteAsset = RenpyInputManager.Instance.TooltipTextObject.spriteAsset;

                // Stays null until RefreshLocalization is called; before that, only the
                // placeholders are processed.
                if (textToReplace != null)
                {
                    targetString = targetString.Replace(textToReplace, Renpy.Text.GetLocalisedString(textToReplace, RenpyParser.LocalisedStringPostProcessing.None));
                }

                if (newModality == RenpyInputModality.Mouse)
                {
                    // With the mouse, each tag is removed and surrounding spaces are trimmed, so
                    // "[SELECT] Play" becomes "Play".
                    targetString = targetString.Replace("[SELECT]", "").Trim(' ');
                    targetString = targetString.Replace("[BACK]", "").Trim(' ');
                    targetString = targetString.Replace("[EXTRA1]", "").Trim(' ');
                    targetString = targetString.Replace("[EXTRA2]", "").Trim(' ');
                }
                else
                {
                    // With other input, each tag becomes the glyph text for the matching
                    // controller button, drawn with the sprite asset set above.
                    targetString = targetString.Replace("[SELECT]", RenpyInputManager.Instance.GetControllerGlyph(RenpyInputManager.GlyphType.Select));
                    targetString = targetString.Replace("[BACK]", RenpyInputManager.Instance.GetControllerGlyph(RenpyInputManager.GlyphType.Back));
                    targetString = targetString.Replace("[EXTRA1]", RenpyInputManager.Instance.GetControllerGlyph(RenpyInputManager.GlyphType.FaceButton_Extra1));
                    targetString = targetString.Replace("[EXTRA2]", RenpyInputManager.Instance.GetControllerGlyph(RenpyInputManager.GlyphType.FaceButton_Extra2));

                }

                text.text = targetString;
            }
        }

        /// <summary>
        /// Same rebuild as RefreshButtonText, with two differences: it first stores and localises
        /// the given substring, and it reads the modality from the current input state instead of
        /// an event argument.
        /// </summary>
        public void RefreshLocalization(string textToReplace)
        {
            var textComponents = gameObject.GetComponentsInChildren<TextMeshProUGUI>();
            foreach (var text in textComponents)
            {
                string targetString = text.text;

                int id = text.gameObject.GetInstanceID();
                if (m_stringLookup.ContainsKey(id))
                {
                    targetString = m_stringLookup[id];
                }
                else
                {
                    m_stringLookup[id] = text.text;
                }

                text.spriteAsset = RenpyInputManager.Instance.TooltipTextObject.spriteAsset;

                // Stored so that later modality changes apply the same localisation.
                this.textToReplace = textToReplace;
                targetString = targetString.Replace(textToReplace, Renpy.Text.GetLocalisedString(textToReplace, RenpyParser.LocalisedStringPostProcessing.None));

                if (Renpy.Input.CurrentInputModality == RenpyInputModality.Mouse)
                {
                    targetString = targetString.Replace("[SELECT]", "").Trim(' ');
                    targetString = targetString.Replace("[BACK]", "").Trim(' ');
                    targetString = targetString.Replace("[EXTRA1]", "").Trim(' ');
                    targetString = targetString.Replace("[EXTRA2]", "").Trim(' ');
                }
                else
                {
                    targetString = targetString.Replace("[SELECT]", RenpyInputManager.Instance.GetControllerGlyph(RenpyInputManager.GlyphType.Select));
                    targetString = targetString.Replace("[BACK]", RenpyInputManager.Instance.GetControllerGlyph(RenpyInputManager.GlyphType.Back));
                    targetString = targetString.Replace("[EXTRA1]", RenpyInputManager.Instance.GetControllerGlyph(RenpyInputManager.GlyphType.FaceButton_Extra1));
                    targetString = targetString.Replace("[EXTRA2]", RenpyInputManager.Instance.GetControllerGlyph(RenpyInputManager.GlyphType.FaceButton_Extra2));

                }

                text.text = targetString;
            }
        }

        /// <summary>
        /// Runs the normal Button transition first, then maps the Selectable state to the public
        /// SelectableState and raises onStateChanged with the same instant flag. A state that is
        /// not listed raises nothing.
        /// </summary>
        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            base.DoStateTransition(state, instant);

            switch (state)
            {
                case SelectionState.Normal:
                    m_OnStateChanged?.Invoke(SelectableState.Normal, instant);
                    break;
                case SelectionState.Highlighted:
                    m_OnStateChanged?.Invoke(SelectableState.Highlighted, instant);
                    break;
                case SelectionState.Pressed:
                    m_OnStateChanged?.Invoke(SelectableState.Pressed, instant);
                    break;
                case SelectionState.Disabled:
                    m_OnStateChanged?.Invoke(SelectableState.Disabled, instant);
                    break;
                case SelectionState.Selected:
                    m_OnStateChanged?.Invoke(SelectableState.Selected, instant);
                    break;
            }
        }
    }
}
