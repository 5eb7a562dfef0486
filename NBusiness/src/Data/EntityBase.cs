using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Reflection;

namespace NBusiness.Data
{
    /// <summary>
    /// An entity that saves itself to the table named after its class. Its columns are its public
    /// properties marked [Bindable(true)]; its keys are those whose [DataObjectField] says primary key.
    /// </summary>
    [Serializable]
    public abstract class EntityBase
    {
        private bool _isNew = true;
        private bool _isDeleted;

        /// <summary>
        /// The rules that the entity breaks now: a required (not nullable) field that is null or empty.
        /// </summary>
        public Collection<ValidationRule> BrokenRules
        {
            get
            {
                Collection<ValidationRule> rules = new Collection<ValidationRule>();
                foreach (PropertyInfo column in Columns(GetType(), null))
                {
                    object value = column.GetValue(this, null);
                    if (!Field(column).IsNullable && (value == null || value as string == String.Empty))
                    {
                        rules.Add(new ValidationRule(column.Name, "A value is required"));
                    }
                }
                return rules;
            }
        }

        public bool IsValid
        {
            get { return BrokenRules.Count == 0; }
        }

        /// <summary>
        /// Marks the entity to be deleted by the next Save.
        /// </summary>
        public void Delete()
        {
            _isDeleted = true;
        }

        public bool CanUpdate()
        {
            return !_isNew && !_isDeleted;
        }

        public bool CanDelete()
        {
            return !_isNew && !_isDeleted;
        }

        public static bool CanFetchEntity(Type type)
        {
            return typeof(EntityBase).IsAssignableFrom(type) && !type.IsAbstract;
        }

        public static bool CanInsertEntity(Type type)
        {
            return CanFetchEntity(type) && type.GetConstructor(Type.EmptyTypes) != null;
        }

        /// <summary>
        /// Inserts a new entity, updates a fetched one by its keys, or deletes one marked deleted.
        /// An identity key of a new entity gets the largest key in its table plus one.
        /// </summary>
        public void Save()
        {
            if (_isDeleted && _isNew)
            {
                return;
            }

            string table = "[" + GetType().Name + "]";
            using (DbConnection connection = OpenConnection())
            {
                DbCommand command = connection.CreateCommand();
                if (_isDeleted)
                {
                    command.CommandText = "DELETE FROM " + table + " WHERE " + ColumnList(GetType(), "[{0}] = @{0}", " AND ", true);
                }
                else if (_isNew)
                {
                    foreach (PropertyInfo key in Columns(GetType(), true))
                    {
                        if (Field(key).IsIdentity)
                        {
                            DbCommand max = connection.CreateCommand();
                            max.CommandText = "SELECT MAX([" + key.Name + "]) FROM " + table;
                            object largest = max.ExecuteScalar();
                            long next = (largest == null || largest == DBNull.Value ? 0 : Convert.ToInt64(largest)) + 1;
                            key.SetValue(this, Convert.ChangeType(next, key.PropertyType), null);
                        }
                    }
                    command.CommandText = "INSERT INTO " + table + " (" + ColumnList(GetType(), "[{0}]", ", ") +
                        ") VALUES (" + ColumnList(GetType(), "@{0}", ", ") + ")";
                }
                else
                {
                    command.CommandText = "UPDATE " + table + " SET " + ColumnList(GetType(), "[{0}] = @{0}", ", ", false) +
                        " WHERE " + ColumnList(GetType(), "[{0}] = @{0}", " AND ", true);
                }

                foreach (PropertyInfo column in Columns(GetType(), null))
                {
                    AddParameter(command, column.Name, column.GetValue(this, null));
                }
                command.ExecuteNonQuery();
            }
            // Only a saved change moves the state: a deleted row is gone, an inserted one is there.
            _isNew = _isDeleted;
        }

        /// <summary>
        /// Entities are equal when they are of one type and their keys hold equal values.
        /// </summary>
        public override bool Equals(object obj)
        {
            EntityBase other = obj as EntityBase;
            if (other == null || other.GetType() != GetType())
            {
                return false;
            }

            List<PropertyInfo> keys = Columns(GetType(), true);
            if (keys.Count == 0)
            {
                return ReferenceEquals(this, other);
            }
            foreach (PropertyInfo key in keys)
            {
                if (!Object.Equals(key.GetValue(this, null), key.GetValue(other, null)))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            List<PropertyInfo> keys = Columns(GetType(), true);
            if (keys.Count == 0)
            {
                return base.GetHashCode();
            }

            int hash = GetType().GetHashCode();
            foreach (PropertyInfo key in keys)
            {
                object value = key.GetValue(this, null);
                hash = hash * 31 + (value == null ? 0 : value.GetHashCode());
            }
            return hash;
        }

        /// <summary>
        /// Sets the columns from a fetched row and marks the entity as fetched.
        /// </summary>
        internal void Load(IDataRecord record)
        {
            foreach (PropertyInfo column in Columns(GetType(), null))
            {
                object value = record[column.Name];
                Type type = Nullable.GetUnderlyingType(column.PropertyType) ?? column.PropertyType;
                if (value == DBNull.Value)
                {
                    value = null;
                }
                else if (!type.IsInstanceOfType(value))
                {
                    value = Convert.ChangeType(value, type);
                }
                column.SetValue(this, value, null);
            }
            _isNew = false;
        }

        /// <summary>
        /// Opens the database named by the "NBusiness" connection string.
        /// </summary>
        internal static DbConnection OpenConnection()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["NBusiness"];
            DbConnection connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection();
            connection.ConnectionString = settings.ConnectionString;
            connection.Open();
            return connection;
        }

        internal static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = "@" + name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Formats each column name and joins them: all columns, or only the keys (true) or the
        /// other columns (false).
        /// </summary>
        internal static string ColumnList(Type type, string format, string separator, bool? keys = null)
        {
            List<string> names = new List<string>();
            foreach (PropertyInfo column in Columns(type, keys))
            {
                names.Add(String.Format(format, column.Name));
            }
            return String.Join(separator, names.ToArray());
        }

        internal static List<PropertyInfo> Columns(Type type, bool? keys)
        {
            List<PropertyInfo> columns = new List<PropertyInfo>();
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                object[] bindable = property.GetCustomAttributes(typeof(BindableAttribute), false);
                if (bindable.Length > 0 && (bindable[0] as BindableAttribute).Bindable &&
                    (keys == null || keys == Field(property).PrimaryKey))
                {
                    columns.Add(property);
                }
            }
            return columns;
        }

        /// <summary>
        /// The property's [DataObjectField]; without one, a nullable column that is no key.
        /// </summary>
        internal static DataObjectFieldAttribute Field(PropertyInfo property)
        {
            object[] attrs = property.GetCustomAttributes(typeof(DataObjectFieldAttribute), false);
            return attrs.Length > 0 ? (DataObjectFieldAttribute)attrs[0] : new DataObjectFieldAttribute(false, false, true);
        }
    }
}
