// Stand-in for the Unity engine (not the real engine): Animator with parameters and per-layer current states, but no controller or clips.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int hash) { shortNameHash = hash; }
        public int shortNameHash { get; }
    }

    // With no state machine, Play(state, layer) sets a layer's state and a trigger is used up one frame after it was set.
    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> m_Triggers = new Dictionary<int, int>();
        readonly List<string> m_Layers = new List<string> { "Base Layer" };
        readonly Dictionary<int, int> m_States = new Dictionary<int, int>();

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name) hash = (hash ^ c) * 16777619;
                return (int)hash;
            }
        }

        public void SetFloat(int id, float value) => m_Floats[id] = value;
        public bool GetBool(int id) => m_Triggers.TryGetValue(id, out int frame) && frame >= Time.frameCount;
        public void SetTrigger(int id) => m_Triggers[id] = Time.frameCount;

        // Layers exist once named: the controller that would list them is not modelled.
        public int GetLayerIndex(string layerName)
        {
            int index = m_Layers.IndexOf(layerName);
            if (index < 0) { m_Layers.Add(layerName); index = m_Layers.Count - 1; }
            return index;
        }

        public void Play(string stateName, int layer = -1) => m_States[layer < 0 ? 0 : layer] = StringToHash(stateName);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo(m_States.TryGetValue(layerIndex, out int hash) ? hash : 0);
    }
}
