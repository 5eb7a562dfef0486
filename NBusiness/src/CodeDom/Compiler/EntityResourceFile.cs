using System;

namespace NBusiness.CodeDom.Compiler
{
	/// <summary>
	/// A file handed to the entity compiler, with what to do with it.
	/// </summary>
	[Serializable]
	public class EntityResourceFile
	{
		private EntityBuildAction _action;
		private string _fileName;

		/// <summary>
		/// Gets or sets what the compiler does with the file.
		/// </summary>
		public EntityBuildAction Action
		{
			get { return this._action; }
			set { this._action = value; }
		}

		/// <summary>
		/// Gets or sets the path of the file.
		/// </summary>
		public string FileName
		{
			get { return this._fileName; }
			set { this._fileName = value; }
		}
	}
}
