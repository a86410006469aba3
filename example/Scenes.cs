// The host's part: registers a builder for each scene with the engine stand-in and loads the first scene.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    public static partial class Scenes
    {
        public const string FirstScene = "InitialLoad";
        static AssetBundle s_SceneAssets;

        /// <summary>The data assets that the scenes' inspectors name, in assets/scene/; blank placeholders for art.</summary>
        public static UnityEngine.Object Asset(Type type, string name)
        {
            if (s_SceneAssets == null)
                s_SceneAssets = AssetBundle.LoadFromFile("scene");
            return s_SceneAssets.LoadAsset(name, type);
        }

        public static T Asset<T>(string name) where T : UnityEngine.Object => (T)Asset(typeof(T), name);

        public static void Register()
        {
            s_SceneAssets = null;
            EngineHost.RegisterScene(FirstScene, BuildFirstScene);
            EngineHost.RegisterScene("LauncherScene", BuildLauncherScene);
            EngineHost.RegisterScene("DDLCMain", BuildGameScene);
        }

        public static void Start()
        {
            SceneManager.LoadScene(FirstScene);
        }
    }
}
