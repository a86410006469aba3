// A debug console that never opens: it is never active and every call does nothing.
using UnityEngine.EventSystems;

public class MockDebugConsole : IDebugConsole
{
    public bool Active
    {
        get { return false; }
    }

    public bool CanOpen
    {
        get { return false; }
    }

    public void Initialise()
    {
    }

    public void Open()
    {
    }

    public void Submit()
    {
    }

    public void Move(AxisEventData axisEventData)
    {
    }
}
