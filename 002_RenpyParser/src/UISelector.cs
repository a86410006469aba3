/*
 * Cycles through a list of selector items with left and right buttons or controller directions,
 * showing the current item's localized text. The item list is taken once in Awake; on each enable
 * the active index is read back from the provider and the label is refreshed. While enabled,
 * language changes relabel the current item. Each frame Update checks whether the right button has
 * controller or keyboard focus, steps the index on left or right moves, and then restyles both
 * buttons.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using TMPro;
using UnityPS;

public class UISelector : MonoBehaviour, IRenpyUISelectable {
	public SelectorItemsProvider itemsProvider;

	[Space]
	public TextMeshProUGUI textObject;

	public Button rightButton;
	public Button leftButton;

	[Space]
	public Color enabledButtonColor;

	public Color disableButtonColor;
	public Color pressedButtonColor;

	[Space]
	public Color controllerActiveColor;

	public Color controllerActiveTextColor;
	public Color defaultTextColor;
	public bool applyBorderWhenActive;

	[Space]
	public Image border;

	/// <summary>
	/// Last value passed to EnableSelectable(bool); Update reapplies it every frame, so it must be
	/// stored here.
	/// </summary>
	bool previousEnable = false;
	SelectorItem[] items;
	int currentItem = 0;

	public void Awake() {
		items = itemsProvider.GetSelectorItems();
	}

	public void OnEnable() {
		if (border != null) {
			border.enabled = false;
		}

		// Unsubscribed in OnDisable, so repeated enables never stack handlers.
		Renpy.CurrentLanguageSet += OnCurrentLanguageSet;
		currentItem = itemsProvider.GetActiveItem();
		UpdateText();
	}

	public void OnDisable() {
		previousEnable = false;
		Renpy.CurrentLanguageSet -= OnCurrentLanguageSet;
	}

	public void Update() {
		bool active = false;
		// Mouse and touch users click the buttons instead; only the right button's focus counts,
		// because it is the Selectable this component hands out.
		if (Renpy.Input.CurrentInputModality != RenpyInputModality.Mouse &&
			Renpy.Input.CurrentInputModality != RenpyInputModality.Touch && isActiveAndEnabled && EventSystem.current.currentSelectedGameObject != null &&
			EventSystem.current.currentSelectedGameObject == rightButton.gameObject) {
			active = true;
			MoveDirection moveDir = Renpy.Input.NewMoveDirection;
			switch (moveDir) {
				case MoveDirection.Left:
					SelectPrevious();
					break;
				case MoveDirection.Right:
					SelectNext();
					break;
				}
			}

		// Runs every frame, so styling follows focus changes without any separate event.
		EnableSelectable(previousEnable, active);
	}

	public void SelectNext() {
		SetCurrentItem(currentItem + 1);
	}
	public void SelectPrevious() {
		SetCurrentItem(currentItem - 1);
	}

	public void EnableSelectable(bool enable) {
		previousEnable = enable;
		EnableSelectable(enable, false);
	}

	public void EnableSelectable(bool enable, bool active) {
		// Both buttons share one ColorBlock, built from the left button's current colors and then
		// assigned to each.
		ColorBlock cb = leftButton.colors;
		// Without a border, focus is shown by recoloring; with applyBorderWhenActive it is shown
		// by the border further down instead.
		if (active && !applyBorderWhenActive) {
			cb.selectedColor = controllerActiveColor;
			cb.pressedColor = controllerActiveColor;
			cb.normalColor = controllerActiveColor;
			textObject.color = controllerActiveTextColor;
		} else {
			textObject.color = defaultTextColor;
			cb.selectedColor = pressedButtonColor;
			cb.pressedColor = pressedButtonColor;
			if (enable == true) {
				cb.normalColor = enabledButtonColor;
			} else {
				cb.normalColor = disableButtonColor;
			}
		}

		if (border != null) {
			// Showing the border also resets all three colors to the enabled color, overriding the
			// branch above.
			if (active && applyBorderWhenActive) {
				border.enabled = true;
				cb.normalColor = enabledButtonColor;
				cb.selectedColor = enabledButtonColor;
				cb.pressedColor = enabledButtonColor;
			} else {
				border.enabled = false;
			}
		}

		leftButton.colors = cb;
		rightButton.colors = cb;
	}

	public Selectable GetSelectable() { return rightButton; }

	/// <summary>
	/// These interface members do nothing here; the styling comes from EnableSelectable.
	/// </summary>
	public void SetTextColors(Color textIdleColor, Color textHoverColor, Color textSelectedColor, Color textDisabledColor) { /* n/a */ }
	public void SetOutlines(RenpyOutlines idle, RenpyOutlines hover, RenpyOutlines selected, RenpyOutlines disabled) { /* n/a */ }
	public RenpyOutlinesUI GetOutlinesUI() { return null; }
	public TextMeshProUGUI GetTextObjectUI() { return null;	}

	void OnCurrentLanguageSet(ExtendedSystemLanguage language) {
		UpdateText();
	}

	/// <summary>
	/// Wraps at both ends: with 3 items, index -1 becomes 2 and index 3 becomes 0.
	/// </summary>
	void SetCurrentItem(int value) {
		currentItem = value;
		if (currentItem < 0) {
			currentItem = items.Length - 1;
		} else if (currentItem >= items.Length) {
			currentItem = 0;
		}
		// The item applies its own setting before the label is refreshed.
		items[currentItem].ItemSelected();
		UpdateText();
	}

	void UpdateText() {
		textObject.text = items[currentItem].GetLocalizedString();
	}
}
