// The in-game debug console as Renpy, the input manager and the preferences menu drive it.
using UnityEngine.EventSystems;

public interface IDebugConsole
{
    bool Active { get; }
    bool CanOpen { get; }

    void Initialise();
    void Open();
    void Submit();
    void Move(AxisEventData axisEventData);
}
