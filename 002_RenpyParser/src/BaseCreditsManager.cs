/*
 * Runs the credits sequence through a singleton. Awake registers the instance, hands the main base
 * to the player text and every image swap, and then deactivates the object. StartCredits
 * reactivates it if needed, shows the canvas, restarts the music from a set offset and plays the
 * timeline. It returns the wait time for the script, and Update deactivates the object once the
 * timeline reaches its end.
 */
using UnityEngine;
using UnityEngine.Playables;

public class BaseCreditsManager : MonoBehaviour
{
    static BaseCreditsManager instance;

    public Canvas canvas;

    public RenpyMainBase renpyMainBase;
    public float renpyWaitTime;

    public AudioSource music;
    public float musicStartTime;

    [Space]
    public CreditsPlayerText playerText;

    public BaseCreditsImageSwap[] images;

    PlayableDirector director;

    public static void Awaken()
    {
        // With the canvas disabled, the children's OnEnable setup runs while nothing is drawn.
        instance.gameObject.SetActive(true);
        instance.canvas.enabled = false;
    }

    public static float StartCredits()
    {
        if (!instance.gameObject.activeInHierarchy)
            Awaken();

        instance.canvas.enabled = true;

        instance.Play();

        return instance.renpyWaitTime;
    }

    public void Awake()
    {
        director = GetComponent<PlayableDirector>();

        instance = this;
        playerText.renpyMainBase = renpyMainBase;

        foreach (var image in images)
        {
            image.mainBase = renpyMainBase;
        }

        gameObject.SetActive(false);
    }

    public void Update()
    {
        // The timeline counts as finished once it is within 0.01 seconds of its duration.
        if (Mathf.Abs((float)(director.duration - director.time)) < 0.01f)
        {
            director.Stop();
            gameObject.SetActive(false);
        }
    }

    public void DisableCanvas()
    {
        canvas.enabled = false;
    }

    void Play()
    {
        music.Stop();
        music.time = musicStartTime;
        music.volume = Renpy.Preferences.GetPreference(RenpyParser.PreferenceType.MusicVolume);
        music.Play();
        director.Play();
    }
}
