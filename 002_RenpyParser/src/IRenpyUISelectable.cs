using TMPro;
using UnityEngine;
using UnityEngine.UI;

// A control inside a settings navigation group (slider, toggle, selector).
public interface IRenpyUISelectable
{
    void EnableSelectable(bool enable);
    Selectable GetSelectable();
    void SetTextColors(Color textIdleColor, Color textHoverColor, Color textSelectedColor, Color textDisabledColor);
    void SetOutlines(RenpyOutlines idle, RenpyOutlines hover, RenpyOutlines selected, RenpyOutlines disabled);
    RenpyOutlinesUI GetOutlinesUI();
    TextMeshProUGUI GetTextObjectUI();
}
