/*
 * Declares a contract for counting save locations and removing one by its index.
 */
namespace RenpyParser.ProxyLib
{
    public interface ILoadSave
    {
        int GetSaveLocationCount();
        void RemoveSaveLocation(int index);
    }
}
