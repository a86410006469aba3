/*
 * When enabled, shows a localised loading label and records the time; each frame it rocks the
 * loading image by writing a time-based value into its rotation quaternion's z component.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class LoadingScreenCanvas : MonoBehaviour
{
    public Image LoadingScreenImage;
    public TextMeshProUGUI LoadingText;

    private float m_awakeTime;

    void OnEnable()
    {
       	m_awakeTime = Time.time;
       	LoadingText.text = Renpy.Text.GetLocalisedString("Loading", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);
    }

    private void Update()
    {
        // Motion starts 0.5 seconds after enabling.
        float elapsedTime = Mathf.Max(0, Time.time - m_awakeTime - 0.5f);
        
        Quaternion rot = LoadingScreenImage.transform.rotation;
        float z;

        // The ease-in reaches about 0.1 at 1.25 seconds (cos 3.125 ≈ -1), where the sine swing
        // also gives about 0.1, so the two pieces join smoothly.
        if (elapsedTime < 1.25f)
        {
        	z = 0.05f * -(Mathf.Cos(elapsedTime * 2.5f) - 1);
        }
        else
        {
        	z = 0.1f * Mathf.Sin(elapsedTime * 2.5f - 1.5f);
        }

        LoadingScreenImage.transform.rotation = new Quaternion(rot.x, rot.y, z, rot.w);
    }
}
