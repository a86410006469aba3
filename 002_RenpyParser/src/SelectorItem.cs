// One option of a UISelector.
public interface SelectorItem
{
    string GetLocalizedString();
    void ItemSelected();
}
