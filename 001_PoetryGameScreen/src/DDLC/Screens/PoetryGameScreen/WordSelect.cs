/*
 * Swaps a word label's TextMeshPro font material between normal and highlight as the pointer
 * enters or leaves it or the event system selects or deselects it, and fills its text from a
 * selectable word. Hover highlights only under mouse input, while each enable and every
 * input-modality change reset the label to the normal material. RefreshWordLocalization rewrites
 * the text only while the active label is "poem", scrambling a localised name on playthrough 3 and
 * otherwise looking up the word's untranslated key.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using System.Text;
using System;
using Debug = UnityEngine.Debug;
using DDLC;


namespace DDLC.Screens.PoetryGameScreen
{
	public class WordSelect : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
	{
		public Material normalMaterial;

		public Material highlightMaterial;

		private TextMeshProUGUI m_textComponent;

		public PoetryGameScreen.SelectableWord Word
		{
			get;
			private set;
		}

		private void Awake()
		{
			// Cached once here; every handler below assumes this object carries a TextMeshProUGUI.
			m_textComponent = base.GetComponent<TextMeshProUGUI>();
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
            // Keeps pointer hover from competing with keyboard or controller selection
            // highlighting.
            if (Renpy.Input.CurrentInputModality == RenpyInputModality.Mouse)
            {
				m_textComponent.fontMaterial = highlightMaterial;
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			m_textComponent.fontMaterial = normalMaterial;
		}

		public void OnSelect(BaseEventData eventData)
		{
			m_textComponent.fontMaterial = highlightMaterial;
		}

		public void OnDeselect(BaseEventData eventData)
		{
			m_textComponent.fontMaterial = normalMaterial;
		}

		public void SetWord(PoetryGameScreen.SelectableWord selectableWord)
		{
			Word = selectableWord;
			m_textComponent.text = Word.Word.word;
			// Glitch words keep a fixed font size rather than auto-sizing to fit.
			m_textComponent.enableAutoSizing = !selectableWord.GlitchWord;
		}

		public void SetText(string newText)
		{
			m_textComponent.text = newText;
		}

        public void RefreshWordLocalization()
        {
            // The Unity object check also skips a destroyed text component.
            if (m_textComponent && Renpy.Resources.ActiveLabel == "poem")
            {
                // The stored float is rounded before comparing, so a value such as 2.9999 still
                // counts as 3.
                if (Mathf.RoundToInt(Renpy.CurrentContext.GetVariableFloat("persistent.playthrough")) == 3)
                {
                    StringBuilder stringBuilder = new StringBuilder(Renpy.Text.GetLocalisedString("Monika", RenpyParser.LocalisedStringPostProcessing.None, "persistent", ignoreSymbolsForEnglish: false));
                    string glitchText_nonunicode = RenpyStandardProxyLib.GlitchText_nonunicode;
                    // Padding to six characters gives the scramble below a minimum number of
                    // positions.
                    while (stringBuilder.Length < 6)
                    {
                        stringBuilder.Append(" ");
                    }
                    for (int i = 0; i < stringBuilder.Length; i++)
                    {
                        // Range(0, 5) yields 0 to 4, so each character is blanked with chance 1/5,
                        // and otherwise replaced with chance 1/5 of the remaining 4/5, which is
                        // 4/25.
                        if (UnityEngine.Random.Range(0, 5) == 0)
                        {
                            stringBuilder[i] = ' ';
                        }
                        else if (UnityEngine.Random.Range(0, 5) == 0)
                        {
                            stringBuilder[i] = glitchText_nonunicode[UnityEngine.Random.Range(0, glitchText_nonunicode.Length)];
                        }
                    }
                    m_textComponent.text = stringBuilder.ToString();
                }
                else
                {
                    m_textComponent.text = Renpy.Text.GetLocalisedString(Word.Word.untranslatedWord, RenpyParser.LocalisedStringPostProcessing.None, "poetrywords", ignoreSymbolsForEnglish: false);
                }
            }
        }

        public void OnEnable()
		{
			Renpy.Input.ModalityChangedEvent += OnModalityChanged;
			OnDeselect(null);
		}

		public void OnDisable()
		{
			// Unsubscribing here stops a disabled label from reacting to later modality changes.
			Renpy.Input.ModalityChangedEvent -= OnModalityChanged;
		}

		private void OnModalityChanged(RenpyInputModality newModality)
		{
			OnDeselect(null);
		}
	}
}
