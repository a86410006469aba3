// Asset type of RenpyMainBase.Strings; the game reads nothing from it.
using UnityEngine;

public class PersistentStrings : ScriptableObject
{
}
