using System;
using System.Collections.Generic;

namespace NBusiness.CodeDom
{
	/// <summary>
	/// An entity declared in an entity source file.
	/// </summary>
	[Serializable]
	public class Entity : EntityElement
	{
		private string _namespace;
		private string _name;
		private List<EntityField> _fields = new List<EntityField>();
		private List<EntityRelationship> _relationships = new List<EntityRelationship>();

		/// <summary>
		/// Initializes a new instance of the <see cref="Entity"/> class.
		/// </summary>
		public Entity( string fileName, int line, int column, string ns, string name ) : base( fileName, line, column )
		{
			this._namespace = ns;
			this._name = name;
		}

		/// <summary>
		/// Gets the namespace that holds the entity.
		/// </summary>
		public string Namespace { get { return this._namespace; } }

		/// <summary>
		/// Gets the name of the entity.
		/// </summary>
		public string Name { get { return this._name; } }

		/// <summary>
		/// Gets the fields of the entity, in the order they are declared.
		/// </summary>
		public List<EntityField> Fields { get { return this._fields; } }

		/// <summary>
		/// Gets the relationships of the entity, in the order they are declared.
		/// </summary>
		public List<EntityRelationship> Relationships { get { return this._relationships; } }
	}
}
