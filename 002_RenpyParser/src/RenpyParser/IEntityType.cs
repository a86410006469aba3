/*
 * Kinds of entity that Entity<T> can stand for; a character is one of them.
 */
namespace RenpyParser
{
    public interface IEntityType
    {
    }

    public interface ICharacter : IEntityType
    {
    }
}
