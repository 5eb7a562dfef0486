using System;

namespace NBusiness.CodeDom
{
	/// <summary>
	/// A field of an entity: one column of its table.
	/// </summary>
	[Serializable]
	public class EntityField : EntityElement
	{
		private string _type;
		private string _name;
		private bool _isId;
		private bool _isAuto;
		private bool _isRequired;

		/// <summary>
		/// Initializes a new instance of the <see cref="EntityField"/> class.
		/// </summary>
		public EntityField( string fileName, int line, int column, string type, string name, bool isId, bool isAuto, bool isRequired ) : base( fileName, line, column )
		{
			this._type = type;
			this._name = name;
			this._isId = isId;
			this._isAuto = isAuto;
			this._isRequired = isRequired;
		}

		/// <summary>
		/// Gets the type of the field as written in the source.
		/// </summary>
		public string Type { get { return this._type; } }

		/// <summary>
		/// Gets the name of the field.
		/// </summary>
		public string Name { get { return this._name; } }

		/// <summary>
		/// Gets a value indicating whether the field is part of the entity's key.
		/// </summary>
		public bool IsId { get { return this._isId; } }

		/// <summary>
		/// Gets a value indicating whether the field's value is assigned when the entity is first saved.
		/// </summary>
		public bool IsAuto { get { return this._isAuto; } }

		/// <summary>
		/// Gets a value indicating whether the field must hold a value.
		/// </summary>
		public bool IsRequired { get { return this._isRequired; } }
	}
}
