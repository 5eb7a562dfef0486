/*
 * Holds entities of one type and fills itself with one SELECT over every column of that type, from
 * the table with the type's name, optionally filtered on one field through a parameter. Each row
 * becomes a new entity that fills itself through Load, in reader order. Save hands each entity its
 * own Save in collection order. The explicit IEntityCollection members let callers that only know
 * EntityBase index, search, add and remove without knowing TEntity.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Common;

namespace NBusiness.Data
{
    /// <summary>
    /// A collection of entities of one type, fetched from the table named after the type.
    /// </summary>
    [Serializable]
    public class EntityCollection<TEntity> : Collection<TEntity>, IEntityCollection
        where TEntity : EntityBase, new()
    {
        public void Fetch()
        {
            Fetch(null, null);
        }

        /// <summary>
        /// Replaces the contents with the rows whose field equals the value; a null field fetches
        /// every row.
        /// </summary>
        public void Fetch(string field, object value)
        {
            // Clear runs before the connection opens, so if opening or the query fails the
            // collection is left empty rather than holding the previous rows.
            Clear();
            using (DbConnection connection = EntityBase.OpenConnection())
            {
                DbCommand command = connection.CreateCommand();
                command.CommandText = "SELECT " + EntityBase.ColumnList(typeof(TEntity), "[{0}]", ", ") + " FROM [" + typeof(TEntity).Name + "]";
                if (field != null)
                {
                    // The parameter takes the field's name, e.g. field CustomerId gives WHERE
                    // [CustomerId] = @CustomerId.
                    command.CommandText += " WHERE [" + field + "] = @" + field;
                    EntityBase.AddParameter(command, field, value);
                }

                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        TEntity entity = new TEntity();
                        entity.Load(reader);
                        Add(entity);
                    }
                }
            }
        }

        public void Save()
        {
            foreach (TEntity entity in this)
            {
                entity.Save();
            }
        }

        EntityBase IEntityCollection.this[int index]
        {
            get { return this[index]; }
        }

        int IEntityCollection.IndexOf(EntityBase entity)
        {
            // as gives null for an entity of another type, so the search then looks for null and
            // finds nothing unless a null was added.
            return IndexOf(entity as TEntity);
        }

        void IEntityCollection.Add(EntityBase entity)
        {
            // Unlike IndexOf and Remove, this cast throws InvalidCastException for an entity of
            // another type.
            Add((TEntity)entity);
        }

        void IEntityCollection.Remove(EntityBase entity)
        {
            Remove(entity as TEntity);
        }
    }
}
