using System.Collections;

namespace NBusiness.Data
{
    /// <summary>
    /// A collection of entities that fetches itself from and saves itself to the database.
    /// </summary>
    public interface IEntityCollection : IEnumerable
    {
        EntityBase this[int index] { get; }
        int Count { get; }
        int IndexOf(EntityBase entity);
        void Add(EntityBase entity);
        void Remove(EntityBase entity);

        /// <summary>
        /// Replaces the contents with every row of the entity's table.
        /// </summary>
        void Fetch();

        /// <summary>
        /// Saves each entity of the collection.
        /// </summary>
        void Save();
    }
}
