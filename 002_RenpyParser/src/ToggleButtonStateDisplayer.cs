/*
 * Switches three groups of objects on and off to show one tab state. Normal shows only the normal
 * objects, pressed shows the pressed ones, and the highlight objects follow the highlighted flag,
 * which MakeNormal always clears.
 */
using UnityEngine;

// Shows a tab button (Jukebox All/Custom) as normal or pressed, the pressed one optionally highlighted.
public class ToggleButtonStateDisplayer : MonoBehaviour
{
    public GameObject[] NormalObjects = new GameObject[0];
    public GameObject[] PressedObjects = new GameObject[0];
    public GameObject[] HighlightObjects = new GameObject[0];

    public void MakeNormal()
    {
        SetState(false, false);
    }

    public void MakePressed(bool highlighted)
    {
        SetState(true, highlighted);
    }

    void SetState(bool pressed, bool highlighted)
    {
        SetActive(NormalObjects, !pressed);
        SetActive(PressedObjects, pressed);
        SetActive(HighlightObjects, highlighted);
    }

    static void SetActive(GameObject[] objects, bool active)
    {
        for (int i = 0; i < objects.Length; ++i)
        {
            objects[i].SetActive(active);
        }
    }
}
