/*
 * At start-up, a window smaller than the minimum is reset to the monitor's current resolution,
 * keeping the present fullscreen state.
 */
using RenpyParser;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Input = UnityEngine.Input;

public class InitialResolutionCheck : MonoBehaviour
{
    public static Vector2Int MINIMUM_RESOLUTION = new Vector2Int(350, 350);

    public void Awake()
    {
        // Either side below 350 is enough; for example, 1280x300 is reset.
        if (Screen.width < MINIMUM_RESOLUTION.x || Screen.height < MINIMUM_RESOLUTION.y)
        {
            Debug.Log(
                $"Start up resolution found: ({Screen.width}, {Screen.height}) to be less than minimum resolution: {MINIMUM_RESOLUTION}." +
                $"Setting to native resolution: ({Screen.currentResolution.width}, {Screen.currentResolution.height})"
            );
            Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, Screen.fullScreen);
        }
    }
}
