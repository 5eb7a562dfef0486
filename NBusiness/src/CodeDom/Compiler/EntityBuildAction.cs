namespace NBusiness.CodeDom.Compiler
{
	/// <summary>
	/// What the compiler does with an entity resource file.
	/// </summary>
	public enum EntityBuildAction { Compile }
}
