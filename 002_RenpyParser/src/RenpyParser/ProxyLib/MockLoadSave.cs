/*
 * Keeps a save-slot count in memory for tests: the constructor sets it, GetSaveLocationCount
 * reports it, and RemoveSaveLocation lowers it.
 */
using RenpyParser;

namespace RenpyParser.ProxyLib
{
    public class MockLoadSave : ILoadSave
    {
        private int m_SaveLocationCount;

        public MockLoadSave(int saveLocationCount = 0)
        {
            m_SaveLocationCount = saveLocationCount;
        }

        public int GetSaveLocationCount()
        {
            return m_SaveLocationCount;
        }

        public void RemoveSaveLocation(int index)
        {
            // The index is not used; each call lowers the count by one.
            m_SaveLocationCount--;
        }
    }
}
