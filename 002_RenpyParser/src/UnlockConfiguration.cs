// The asset that lists every unlock the unlock system knows.
using UnityEngine;

public class UnlockConfiguration : ScriptableObject
{
    public UnlockInfo[] UnlockList;
}
