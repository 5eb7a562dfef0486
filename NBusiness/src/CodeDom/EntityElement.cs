using System;

namespace NBusiness.CodeDom
{
	/// <summary>
	/// Base of the elements read from an entity source file: where in the file the element stands.
	/// </summary>
	[Serializable]
	public class EntityElement
	{
		private string _fileName;
		private int _line;
		private int _column;

		/// <summary>
		/// Initializes a new instance of the <see cref="EntityElement"/> class.
		/// </summary>
		/// <param name="fileName">The file that holds the element.</param>
		/// <param name="line">The line of the element, starting at 1.</param>
		/// <param name="column">The column of the element, starting at 1.</param>
		public EntityElement( string fileName, int line, int column )
		{
			this._fileName = fileName;
			this._line = line;
			this._column = column;
		}

		/// <summary>
		/// Gets the file that holds the element.
		/// </summary>
		public string FileName { get { return this._fileName; } }

		/// <summary>
		/// Gets the line of the element, starting at 1.
		/// </summary>
		public int Line { get { return this._line; } }

		/// <summary>
		/// Gets the column of the element, starting at 1.
		/// </summary>
		public int Column { get { return this._column; } }
	}
}
