/*
 * Compiles E# source files into an assembly inside a separate AppDomain, as an MSBuild task.
 * Execute first turns reference and source paths into full paths. It then creates a fresh domain,
 * creates ProviderProxy there from this task's own assembly file, and calls it across the domain
 * boundary. The proxy loads the referenced assemblies, maps the partial-language string, builds
 * compiler parameters and runs ESharpProvider. Both domains attach AssemblyResolve handlers only
 * for the call and detach them in finally blocks. The returned warnings and errors go to the
 * MSBuild log, and any non-warning error makes the task fail.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using NBusiness.CodeDom.Compiler;
using NBusiness.ESharp.Compiler;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace NBusiness.MSBuild
{
	/// <summary>
	/// Deriving from MarshalByRefObject makes Execute hold a reference across domains, so this
	/// class's code runs inside the child domain.
	/// </summary>
	[Serializable]
	public class ProviderProxy:MarshalByRefObject
	{
		internal CompilerResults CompileAssemblyFromFiles(
			bool debugSymbols,
			string outputAssembly,
			string partialLanguage,
			string[] dependencies,
			string[] files)
		{
			CompilerResults results = null;

			// While compiling, this domain answers failed binds with any assembly it has already
			// loaded under the same full name, which includes dependencies loaded below with
			// LoadFile.
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

			try
			{
				// Load dependency assemblies
				List<Assembly> assemblies = new List<Assembly>(AppDomain.CurrentDomain.GetAssemblies());

				foreach (string dependency in dependencies)
				{
					// Matching is by exact Location, so a dependency already loaded from that same
					// path is not loaded again. LoadFile needs the absolute paths that Execute
					// produced with GetFullPath.
					if (!assemblies.Exists(a => { return a.Location == dependency; }))
						Assembly.LoadFile(dependency);
				}

				PartialLanguage partialLang = PartialLanguage.CS;

				if (partialLanguage != null)
				{
					// A null value keeps CS. "VB" selects VB, and any other string, including "CS"
					// or lowercase "vb", falls to CS.
					switch (partialLanguage)
					{
						case "CS":
						default:
							partialLang = PartialLanguage.CS;
							break;
						case "VB":
							partialLang = PartialLanguage.VB;
							break;
					}
				}

				// Load file list
				List<EntityResourceFile> fileList = new List<EntityResourceFile>();
				// Every source path becomes a resource file marked for compilation, in the given
				// order.
				foreach (string file in files)
				{
					EntityResourceFile source = new EntityResourceFile();
					source.Action = EntityBuildAction.Compile;
					source.FileName = file;

					fileList.Add(source);
				}

				EntityCompilerParameters parameters = new EntityCompilerParameters();
				parameters.IncludeDebugInformation = debugSymbols;
				parameters.OutputAssembly = outputAssembly;
				parameters.PartialLanguage = partialLang;
				// The same dependency paths are loaded into the domain above and also passed to
				// the compiler as references.
				parameters.ReferencedAssemblies.AddRange(dependencies);

				ESharpProvider provider = new ESharpProvider();
				results = provider.CompileAssemblyFromFiles(parameters, fileList.ToArray());
			}
			finally
			{
				AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
			}
			return results;
		}

		/// <summary>
		/// Searches this domain's loaded assemblies by full name. It returns null when none
		/// matches, so the bind fails as it would without the handler.
		/// </summary>
		private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			Assembly assembly = null;

			foreach (Assembly localAssembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (localAssembly.FullName == args.Name)
				{
					assembly = localAssembly;
					break;
				}
			}
			return assembly;
		}
	}

	/// <summary>
	/// MSBuild compilation class for E#.
	/// </summary>
	public class ESharpCompilerTask : Task
	{
		#region Member variables
		private string[] _sourceFiles;
		/// <summary>
		/// Starts as an empty array, and the setter turns null back into one, so the foreach in
		/// Execute never meets null.
		/// </summary>
		private ITaskItem[] _referencedAssemblies = new ITaskItem[0];
		private string _outputAssembly;
		private ITaskItem[] _resourceFiles;
		/// <summary>
		/// Debug information is included unless the project sets this to false.
		/// </summary>
		private bool _debugSymbols = true;
		private string _projectPath;
		private string _partialLanguage;
		#endregion
		
		#region Properties
		/// <summary>
		/// E# source files.
		/// </summary>
		[Required]
		public string[] SourceFiles
		{
			get { return _sourceFiles; }
			set { _sourceFiles = value; }
		}
		
		/// <summary>
		/// The file to generate.
		/// </summary>
		[Required]
		public string OutputAssembly
		{
			get { return _outputAssembly; }
			set { _outputAssembly = value; }
		}
		
		/// <summary>
		/// Assemblies for depedency
		/// resolution.
		/// </summary>
		public ITaskItem[] ReferencedAssemblies
		{
			get { return _referencedAssemblies; }
			set
			{
				if (value != null)
				{
					_referencedAssemblies = value;
				}else{
					_referencedAssemblies = new ITaskItem[0];
				}
			}
		}
		
		/// <summary>
		/// Resource files and related
		/// settings.
		/// </summary>
		public ITaskItem[] ResourceFiles
		{
			get { return _resourceFiles;}
			set
			{
				if (value != null)
				{
					_resourceFiles = value;
				}else{
					_resourceFiles = new ITaskItem[0];
				}
			}
		}
		
		/// <summary>
		/// If true then debug information is
		/// included in the assembly.		
		/// </summary>
		public bool DebugSymbols
		{
			get { return _debugSymbols; }
			set { _debugSymbols = value; }
		}

		/// <summary>
		/// Path to project file defining
		/// the source and resources.
		/// </summary>
		public string ProjectPath
		{
			get{ return _projectPath; }
			set{ _projectPath = value; }
		}
		
		/// <summary>
		/// The language type of the 
		/// original partial classes.
		/// </summary>
		public string PartialLanguage
		{
			get { return _partialLanguage; }
			set { _partialLanguage = value; }
		}
		#endregion

		/// <summary>
		/// Called by the MSBuild engine to
		/// execute the task.
		/// </summary>
		public override bool Execute()
		{
			Log.LogMessage(MessageImportance.Normal, "E# Compilation Task");
			List<string> assemblyList = new List<string>();
			string filename;

			// ItemSpec is overwritten in place. Relative paths resolve against the current
			// directory: for example, lib\A.dll with C:\proj as the current directory becomes
			// C:\proj\lib\A.dll.
			foreach (ITaskItem item in ReferencedAssemblies)
			{
				item.ItemSpec = Path.GetFullPath(item.ItemSpec);
				assemblyList.Add(item.ItemSpec);
			}

			// Force path canonicalization

			for (int i = 0; i < SourceFiles.Length; i++)
				SourceFiles[i] = Path.GetFullPath(SourceFiles[i]);

			CompilerResults results = null;

			// The child domain creates the proxy from this same file, so it loads this assembly
			// and, through its references, the E# compiler.
			string executingAssemblyLocation = typeof(ProviderProxy).Assembly.Location;

			AppDomain proxyAppDomain = AppDomain.CreateDomain("ESharp Compiler");
			// In the build's own domain, a request for ESharpProvider's assembly by full name is
			// answered with the executing assembly.
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

			try
			{
				// Arguments and the returned CompilerResults are marshalled across the domain
				// boundary.
				ProviderProxy proxy = proxyAppDomain.CreateInstanceFromAndUnwrap(executingAssemblyLocation, typeof(ProviderProxy).FullName) as ProviderProxy;

				results = proxy.CompileAssemblyFromFiles(
					_debugSymbols,
					_outputAssembly,
					PartialLanguage,
					assemblyList.ToArray(),
					SourceFiles);
			}
			finally
			{
				AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
				// Unloading runs after the handler is detached and releases everything the
				// compilation loaded into the child domain.
				AppDomain.Unload(proxyAppDomain);
			}

			// If results is null, nothing is logged and the task reports success.
			bool success = true;
			if (results != null)
			{
				if (results.Errors.Count > 0)
				{
					foreach (CompilerError error in results.Errors)
					{
						// This stays "unknown" when GetFullPath throws an ArgumentException, for
						// example for an empty or null FileName.
						filename = "unknown";
						try
						{
							filename = Path.GetFullPath(error.FileName);
						}
						catch (ArgumentException){}

						if (error.IsWarning)
						{
							// The error's line and column are passed as both the start and the end
							// of the reported span.
							Log.LogWarning(
								String.Empty,
								error.ErrorNumber,
								String.Empty,
								filename,
								error.Line,
								error.Column,
								error.Line,
								error.Column,
								error.ErrorText);
						}else{
							success = false;
							Log.LogError(
								String.Empty,
								error.ErrorNumber,
								String.Empty,
								filename,
								error.Line,
								error.Column,
								error.Line,
								error.Column,
								error.ErrorText);
						}
					}
				}else{
					success = true;
				}
			}
			return success;
		}

		private System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			if (typeof(ESharpProvider).Assembly.FullName == args.Name)
				return Assembly.GetExecutingAssembly();
			else
				return null;
		}

	}
}
