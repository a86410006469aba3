/*
 * Asset base that supplies selector items and the index of the active one.
 */
using UnityEngine;

public abstract class SelectorItemsProvider : ScriptableObject {

    public abstract SelectorItem[] GetSelectorItems();

    public abstract int GetActiveItem();
}
