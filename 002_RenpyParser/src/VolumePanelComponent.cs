using UnityEngine;
using UnityEngine.UI;
using TMPro;

/*
 * Collects all the LTC element for the pre-gameplay Volume panel, which
 * encapsulates a slider for music volume and a slider for sound effects volume.
 */
public class VolumePanelComponent : MonoBehaviour {
	public RenpySliderUI SoundVolumeSlider;
	public RenpySliderUI MusicVolumeSlider;
	public Image SoundVolumeSelected;
	public Image MusicVolumeSelected;
	public TextMeshProUGUI musicText;
	public TextMeshProUGUI soundText;
}
