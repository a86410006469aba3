// Shows the pre-credits lyric lines one at a time; the script's "show monika_credits_text" calls ShowNext.
using UnityEngine;

public class PrecreditsLyrics : MonoBehaviour
{
    static PrecreditsLyrics s_Instance;

    public Lyrics[] lyrics;

    private int m_Next;

    public void Awake()
    {
        s_Instance = this;
    }

    public static void ShowNext()
    {
        if (s_Instance == null || s_Instance.m_Next >= s_Instance.lyrics.Length)
        {
            return;
        }

        var line = s_Instance.lyrics[s_Instance.m_Next++];
        line.gameObject.SetActive(true);
        line.Show();
    }
}
