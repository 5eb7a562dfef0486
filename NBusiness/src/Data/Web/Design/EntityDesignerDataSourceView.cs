/*
 * Builds the design-time schema of an entity data source. It loads the collection type named by
 * the owner designer's AssemblyName and TypeName, takes the entity type from that collection's
 * generic base class, and turns each bindable property into a DataTable column whose nullability,
 * auto-increment and key flag come from EntityBase.Field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Web.UI.Design;

namespace NBusiness.Data.Web.Design {
    /// <summary>
    /// The design-time view of an entity data source: its schema holds the bindable fields of the
    /// configured entity type.
    /// </summary>
    public class EntityDesignerDataSourceView : DesignerDataSourceView {
        EntityDataSourceDesigner _owner;

        public EntityDesignerDataSourceView(EntityDataSourceDesigner owner, string viewName)
            : base(owner, viewName) {
            _owner = owner;
        }

        /// <summary>
        /// Null until the control names a collection type that can be loaded.
        /// </summary>
        public override IDataSourceViewSchema Schema {
            get {
                Type type;
                if (!Utilities.Reflection.TryLoadType(_owner.AssemblyName, _owner.TypeName, out type) ||
                    !typeof(IEntityCollection).IsAssignableFrom(type)) {
                    return null;
                }

                // The collection's base class must be generic, with the entity type as its first
                // type argument.
                Type entityType = type.BaseType.GetGenericArguments()[0];
                DataTable table = new DataTable(entityType.Name);
                List<DataColumn> keys = new List<DataColumn>();
                foreach (PropertyInfo prop in EntityBase.Columns(entityType, null)) {
                    // A Nullable property such as int? becomes an int column, and its nullability
                    // goes to AllowDBNull instead.
                    DataColumn column = table.Columns.Add(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                    DataObjectFieldAttribute field = EntityBase.Field(prop);
                    column.AllowDBNull = field.IsNullable;
                    column.AutoIncrement = field.IsIdentity;
                    if (field.PrimaryKey)
                        keys.Add(column);
                }
                // Keys keep property order; with none, the table has no primary key.
                table.PrimaryKey = keys.ToArray();
                return new DataSetViewSchema(table);
            }
        }
    }
}
