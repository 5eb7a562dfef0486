using System;

namespace NBusiness.CodeDom
{
	/// <summary>
	/// A relationship from an entity to the entities of another type whose field holds its key.
	/// </summary>
	[Serializable]
	public class EntityRelationship : EntityElement
	{
		private string _target;
		private string _name;
		private string _on;

		/// <summary>
		/// Initializes a new instance of the <see cref="EntityRelationship"/> class.
		/// </summary>
		public EntityRelationship( string fileName, int line, int column, string target, string name, string on ) : base( fileName, line, column )
		{
			this._target = target;
			this._name = name;
			this._on = on;
		}

		/// <summary>
		/// Gets the name of the related entity.
		/// </summary>
		public string Target { get { return this._target; } }

		/// <summary>
		/// Gets the name of the relationship.
		/// </summary>
		public string Name { get { return this._name; } }

		/// <summary>
		/// Gets the field of the related entity that holds this entity's key.
		/// </summary>
		public string On { get { return this._on; } }
	}
}
