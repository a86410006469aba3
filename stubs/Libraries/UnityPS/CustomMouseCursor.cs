// Replacement for the outside library UnityPS (written from its callers): the game's own mouse cursor, kept as an on/off state (nothing is drawn).
using UnityEngine;

namespace UnityPS.Input
{
    public class CustomMouseCursor : MonoBehaviour
    {
        public bool CustomCursorEnabled { get; private set; }

        public void EnableCustomCursor() { CustomCursorEnabled = true; }

        public void DisableCustomCursor() { CustomCursorEnabled = false; }
    }
}
