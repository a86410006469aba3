// Replacement for the outside libraries (written from their callers): the hidden object whose Update ticks the tweens and which runs the UnityPS coroutines.
using UnityEngine;

sealed class LibraryRunner : MonoBehaviour
{
    static LibraryRunner s_Instance;

    // Created on first use; after the engine forgot its objects (EngineHost.Reset) a new one starts with empty registries.
    internal static LibraryRunner Instance
    {
        get
        {
            if (s_Instance == null)
            {
                var go = new GameObject("[LibraryRunner]");
                DontDestroyOnLoad(go);
                s_Instance = go.AddComponent<LibraryRunner>();
                UnityPS.CoroutineManager.Clear();
                Go.Clear();
            }
            return s_Instance;
        }
    }

    void Update() => Go.Tick(Time.deltaTime);
}
