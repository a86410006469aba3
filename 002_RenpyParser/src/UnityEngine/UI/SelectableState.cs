/*
 * Lists the serializable visual states of a selectable UI element.
 */
using System;

namespace UnityEngine.UI
{
    [Serializable]
    public enum SelectableState
    {
        Normal,
        Highlighted,
        Pressed,
        Disabled,
        Selected,
    }
}
