/*
 * On enable, sets the text to a fixed name line followed by the script's "player" value. The
 * second line is left empty when no main base is assigned or the variable does not resolve.
 */
using TMPro;
using UnityEngine;

public class CreditsPlayerText : MonoBehaviour
{
    [HideInInspector]
    public RenpyMainBase renpyMainBase;

    public TextMeshProUGUI text;

    public void OnEnable()
    {
        string resourceText = "[player]";

        if (renpyMainBase == null)
        {
            resourceText = "";
        }
        else
        {
            resourceText = "";
            SimpleExpressionEngine.DataValue player;
            if (renpyMainBase.GetExecutionContext().ResolveVariable("player", out player))
            {
                resourceText = player.GetAsString();
            }
        }

        this.text.text = "Monika\n" + resourceText;
    }
}
