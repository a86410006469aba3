/*
 * Minimal identity types: an entity with a fixed id and optional name, a tag node with an id and
 * optional child tags, and a manager that lists character entities.
 */
namespace RenpyParser
{
	using System.Linq;

	public abstract class Entity<T> where T : IEntityType
	{
		public Entity(string id, string name = null)
		{
			Id = id;
			this.Name = name;
		}

		public string Id
		{
			get;
			private set;
		}

		public string Name
		{
			get;
			private set;
		}
	}

	public class Tag
	{
		public Tag(string id, System.Collections.Generic.List<Tag> children = null)
		{
			Id = id;
			Children = children;
		}

		public string Id
		{
			get;
			private set;
		}

		public System.Collections.Generic.List<Tag> Children
		{
			get;
			private set;
		}
	}

	public class EntityManager
	{
		public System.Collections.Generic.List<Entity<ICharacter>> Characters { get; private set; }

		public System.Collections.Generic.List<string> GetIds()
		{
			// Maps each character to its id in list order, keeping duplicates.
			return Characters.Select(c => c.Id).ToList();
		}
	}
}
