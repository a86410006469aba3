// Stand-in for the Unity engine (not the real engine): ScriptableObject (a data asset) and the serialization callbacks.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            PlayerLoop.SendAssetMessage(so, "Awake");
            PlayerLoop.SendAssetMessage(so, "OnEnable");
            return so;
        }
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }
}
