// Replacement for small outside libraries (written from their callers): GDX's circular buffer, Happy's platform check and the Steam start-up call (no platform here).
using System;

namespace GDX.Collections.Generic
{
    // A fixed-size ring: index 0 is the oldest item held.
    public class CircularBuffer<T>
    {
        readonly T[] m_Items;
        int m_Start;

        public CircularBuffer(int capacity) { m_Items = new T[capacity]; }

        public int Count { get; private set; }

        public T this[int index]
        {
            get
            {
                if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
                return m_Items[(m_Start + index) % m_Items.Length];
            }
        }
    }
}

namespace GDX.Utilities
{
    // Nothing from it is used; this internal class only makes the imported namespace exist.
    static class NamespaceAnchor { }
}

namespace Happy
{
    public static class Utils
    {
        public static bool IsConsolePlatform() => false;
    }
}

public static class SteamManager
{
    // There is no Steam client here: nothing starts, and the answer is false.
    public static bool Initialize() => false;
}
