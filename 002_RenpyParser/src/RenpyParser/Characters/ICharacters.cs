/*
 * Declares a character registry that can be queried and trimmed by name, and that restores either
 * all characters or a relevant subset.
 */
namespace RenPyParser.Characters
{
    using System.Runtime.Serialization.Formatters;
    using VGPrompter.DataHolders;

    public interface ICharacters
    {
        void RestoreRelevantCharacters();
        void RestoreAllCharacters();
        
        void DeleteCharacter(string name);
        
        bool Exists(string name);
    }
}
