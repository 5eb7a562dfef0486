namespace NBusiness.CodeDom.Compiler
{
	/// <summary>
	/// The language of the partial classes that the generated entities are compiled with.
	/// </summary>
	public enum PartialLanguage { CS, VB }
}
