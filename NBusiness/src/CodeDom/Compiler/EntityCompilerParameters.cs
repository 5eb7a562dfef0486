using System;
using System.CodeDom.Compiler;

namespace NBusiness.CodeDom.Compiler
{
	/// <summary>
	/// Compiler parameters with the language that the generated entities are compiled in.
	/// </summary>
	[Serializable]
	public class EntityCompilerParameters : CompilerParameters
	{
		private PartialLanguage _partialLanguage = PartialLanguage.CS;

		/// <summary>
		/// Gets or sets the language of the partial classes.
		/// </summary>
		public PartialLanguage PartialLanguage
		{
			get { return this._partialLanguage; }
			set { this._partialLanguage = value; }
		}
	}
}
