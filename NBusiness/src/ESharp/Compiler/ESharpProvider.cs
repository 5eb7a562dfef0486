using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using Microsoft.CSharp;
using Microsoft.VisualBasic;
using NBusiness.CodeDom;
using NBusiness.CodeDom.Compiler;

namespace NBusiness.ESharp.Compiler
{
	/// <summary>
	/// Compiles E# files into an assembly of entity classes.
	/// </summary>
	public class ESharpProvider
	{
		/// <summary>
		/// Parses the files, generates the entity classes and compiles them in the partial
		/// language. A syntax error is returned as a compiler error at its place in the file.
		/// </summary>
		public CompilerResults CompileAssemblyFromFiles( EntityCompilerParameters parameters, EntityResourceFile[] files )
		{
			CodeCompileUnit unit;
			try
			{
				List<Entity> entities = new List<Entity>();
				foreach( EntityResourceFile file in files )
				{
					if( file.Action == EntityBuildAction.Compile )
						entities.AddRange( ESharpParser.Parse( file.FileName, File.ReadAllText( file.FileName ) ) );
				}
				unit = ESharpGenerator.Generate( entities );
			}
			catch( EntityCompilationException ex )
			{
				CompilerResults results = new CompilerResults( parameters.TempFiles );
				results.Errors.Add( new CompilerError( ex.Element.FileName, ex.Element.Line, ex.Element.Column, String.Empty, ex.Message ) );
				return results;
			}

			// The attributes of the generated properties live in System.dll.
			if( !parameters.ReferencedAssemblies.Contains( "System.dll" ) )
				parameters.ReferencedAssemblies.Add( "System.dll" );

			CodeDomProvider provider;
			if( parameters.PartialLanguage == PartialLanguage.VB )
				provider = new VBCodeProvider();
			else
				provider = new CSharpCodeProvider();
			CompilerResults compiled = provider.CompileAssemblyFromDom( parameters, unit );

			// Mono's VB compiler loads the new assembly into the results. Results that cross back
			// to the build's domain must not hold it, as that domain cannot load it by name; it is
			// loaded again from PathToAssembly when asked for.
			if( !parameters.GenerateInMemory )
				compiled.CompiledAssembly = null;
			return compiled;
		}
	}
}
