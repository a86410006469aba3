/*
 * Carries a scene change: the constructor builds a Scene from the raw scene text, ToWrapper
 * returns it unchanged, and the line is valid only when that text is non-empty.
 */
namespace RenpyParser
{
    using System;
    using UnityEngine;
    using UnityEngine.Serialization;

    [Serializable]
    public class RenpyScene : Line, IWrappable
    {
        public string SceneData;

        public Scene scene;

        public RenpyScene(string sceneData)
        {
            SceneData = sceneData;
            scene = new Scene(sceneData);
        }

        public override bool IsValid()
        {
            return SceneData.Length > 0;
        }

        public IScriptLine ToWrapper(RenpyScript renpyScript)
        {
            return scene;
        }
    }
}
