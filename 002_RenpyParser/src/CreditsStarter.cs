/*
 * Plays the final credits timeline through a singleton. StartCredits fires the credits music
 * unlock, then activates the object, which resets the background and music in OnEnable. It hides
 * the window, plays the music and timeline, and returns the timeline length plus one second. When
 * the timeline ends, Update fires the epilogue unlock and returns to the launcher.
 */
using UnityEngine;
using UnityEngine.Playables;

public class CreditsStarter : MonoBehaviour
{
    public RenpyMainBase renpyMainBase;
    public RenpyWindowManager windowManager;

    public Material backgroundMaterial;
    public Texture club;

    public AudioSource music;

    PlayableDirector director;
    static CreditsStarter instance;

    public static double StartCredits()
    {
        UnlockSystem.Instance.Trigger("bgm_sofal", null);

        instance.gameObject.SetActive(true);
        instance.Play();

        return instance.director.duration + 1;
    }
    
    public void Awake()
    {
        instance = this;

        this.director = GetComponent<PlayableDirector>();
        this.gameObject.SetActive(false);
    }

    public void OnEnable()
    {
        backgroundMaterial.SetTexture("_Texture1", club);
        backgroundMaterial.SetTexture("_Texture2", club);
        backgroundMaterial.SetFloat("_LerpValue", 0);

        music.Stop();
        music.time = 0;
    }

    public void Update()
    {
        if (Mathf.Abs((float)(director.duration - director.time)) < 0.01f)
        {
            UnlockSystem.Instance.Trigger("epilogue_cg", null);

            // Without a main base there is no return to the launcher, but the timeline still
            // stops.
            if (renpyMainBase != null)
                renpyMainBase.ReturnToLauncher(true);
            
            director.Stop();
        }
    }

    void Play()
    {
        if (windowManager != null)
            windowManager.ImmediateHide();

        music.volume = Renpy.Preferences.GetPreference(RenpyParser.PreferenceType.MusicVolume);
        // Playback begins 0.25 seconds in, overriding the zero set in OnEnable.
        music.time = 0.25f;
        music.Play();

        director.Play();
    }
}
