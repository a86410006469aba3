/*
 * Shows a frame-time and FPS readout in the top-left corner on an object kept alive across scene
 * loads. The frame time is smoothed with an exponential moving average so the text does not
 * flicker. For example, with a 16 ms average and a 26 ms frame, the average becomes 17 ms.
 */
using UnityEngine;

public class FPSDebugDisplay : MonoBehaviour
{
    float deltaTime = 0.0f;

    void Awake()
    {
        DontDestroyOnLoad(this.gameObject);
    }

    void Update()
    {
        deltaTime += (Time.unscaledDeltaTime - deltaTime) * 0.1f;
    }

    void OnGUI()
    {
        int w = Screen.width, h = Screen.height;

        GUIStyle style = new GUIStyle();

        // Height and font size are 2% of the screen height, using integer division, so a
        // 1080-pixel screen gives 21.
        Rect rect = new Rect(5, 5, w, h * 2 / 100);
        style.alignment = TextAnchor.UpperLeft;
        style.fontSize = h * 2 / 100;
        style.normal.textColor = new Color(0.0f, 0.5f, 0.0f, 1.0f);
        float msec = deltaTime * 1000.0f;
        float fps = 1.0f / deltaTime;
        string text = string.Format("{0:0.0} ms ({1:0.} fps)", msec, fps);
        GUI.Label(rect, text, style);
    }
}
