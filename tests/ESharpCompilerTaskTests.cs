/*
 * Runs the MSBuild task that compiles E# sources on the Shop example and examines the result. A
 * build engine that records errors keeps everything the task logs. Compile configures a task with
 * one source file, an output under a shared temp folder, a reference to the NBusiness data
 * assembly and the partial language. One theory builds the assembly in C# and VB and checks
 * Customer by reflection. The other writes broken copies of Shop.es and checks that each error
 * points at its file, line and column.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using NBusiness.Data;
using NBusiness.MSBuild;
using Xunit;

namespace NBusiness.Tests
{
    public class ESharpCompilerTaskTests
    {
        /// <summary>
        /// The part of the build engine that a task reaches: it keeps the errors logged.
        /// </summary>
        class BuildEngine : IBuildEngine
        {
            /// <summary>
            /// The list is public so the tests can assert on exactly what was logged. Every other
            /// kind of event is dropped.
            /// </summary>
            public List<BuildErrorEventArgs> Errors = new List<BuildErrorEventArgs>();
            public bool ContinueOnError { get { return false; } }
            public int LineNumberOfTaskNode { get { return 0; } }
            public int ColumnNumberOfTaskNode { get { return 0; } }
            public string ProjectFileOfTaskNode { get { return "test.esproj"; } }
            public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) { return false; }
            public void LogCustomEvent(CustomBuildEventArgs e) { }
            public void LogErrorEvent(BuildErrorEventArgs e) { Errors.Add(e); }
            public void LogMessageEvent(BuildMessageEventArgs e) { }
            public void LogWarningEvent(BuildWarningEventArgs e) { }
        }

        /// <summary>
        /// Every test shares this folder, so output names differ by language and case to keep the
        /// builds from overwriting each other.
        /// </summary>
        static readonly string Work = Path.Combine(Path.GetTempPath(), "nbusiness-tests");

        static bool Compile(string source, string output, string language, BuildEngine engine)
        {
            Directory.CreateDirectory(Work);
            ESharpCompilerTask task = new ESharpCompilerTask();
            task.BuildEngine = engine;
            task.SourceFiles = new[] { source };
            task.OutputAssembly = Path.Combine(Work, output);
            // The data assembly is referenced so the generated classes can derive from EntityBase
            // and EntityCollection.
            task.ReferencedAssemblies = new ITaskItem[] { new TaskItem(typeof(EntityBase).Assembly.Location) };
            task.PartialLanguage = language;
            // Execute returns false on failure, and the errors go to the engine instead of being
            // thrown.
            return task.Execute();
        }

        [Theory]
        [InlineData("CS")]
        [InlineData("VB")]
        public void BuildsTheEntityAssembly(string language)
        {
            BuildEngine engine = new BuildEngine();
            Assert.True(Compile(Path.Combine(ShopExample.Root, "example/Shop/Shop.es"), "Shop" + language + ".dll", language, engine));
            Assert.Empty(engine.Errors);

            Assembly shop = Assembly.LoadFile(Path.Combine(Work, "Shop" + language + ".dll"));
            Type customer = shop.GetType("Shop.Customer");
            // DeclaredOnly leaves out EntityBase's members, so only the generated properties
            // remain. The test relies on reflection returning them in declaration order: fields
            // first, then relationships.
            PropertyInfo[] properties = customer.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            Assert.Equal(new[] { "Id", "Name", "Orders" }, Array.ConvertAll(properties, p => p.Name));
            Assert.True(((BindableAttribute)properties[0].GetCustomAttributes(typeof(BindableAttribute), false)[0]).Bindable);
            DataObjectFieldAttribute key = (DataObjectFieldAttribute)properties[0].GetCustomAttributes(typeof(DataObjectFieldAttribute), false)[0];
            // Id must come from a field marked both id and auto, which maps to PrimaryKey and
            // IsIdentity.
            Assert.True(key.PrimaryKey && key.IsIdentity);
            DataObjectFieldAttribute name = (DataObjectFieldAttribute)properties[1].GetCustomAttributes(typeof(DataObjectFieldAttribute), false)[0];
            // Name is required and is not a key, so it is neither a primary key nor nullable.
            Assert.False(name.PrimaryKey || name.IsNullable);
            Assert.Equal(shop.GetType("Shop.OrderCollection"), properties[2].PropertyType);
            Assert.Equal(typeof(EntityCollection<>).MakeGenericType(customer), shop.GetType("Shop.CustomerCollection").BaseType);
            // A new Customer's Name is String.Empty, not null, because the generator gives string
            // fields that initial value.
            Assert.Equal(String.Empty, properties[1].GetValue(Activator.CreateInstance(customer), null));
        }

        [Fact]
        public void ErrorsAreLoggedAtTheirPlaceInTheEsFile()
        {
            string source = File.ReadAllText(Path.Combine(ShopExample.Root, "example/Shop/Shop.es"));
            string missingSemicolon = Path.Combine(Work, "Missing.es");
            string unknownType = Path.Combine(Work, "Unknown.es");
            Directory.CreateDirectory(Work);
            File.WriteAllText(missingSemicolon, source.Replace("field int CustomerId;", "field int CustomerId"));
            File.WriteAllText(unknownType, source.Replace("field decimal Total;", "field Money Total;"));

            BuildEngine engine = new BuildEngine();
            Assert.False(Compile(missingSemicolon, "Missing.dll", "CS", engine));
            BuildErrorEventArgs error = Assert.Single(engine.Errors);
            Assert.Equal(missingSemicolon, error.File);
            Assert.Equal(14, error.LineNumber);
            Assert.Equal(29, error.ColumnNumber);
            Assert.Contains("';'", error.Message);

            engine = new BuildEngine();
            Assert.False(Compile(unknownType, "Unknown.dll", "CS", engine));
            // Only the first error is checked here, while the missing semicolon above must yield
            // exactly one error.
            Assert.Equal(unknownType, engine.Errors[0].File);
            Assert.Equal(16, engine.Errors[0].LineNumber);
            Assert.Contains("Money", engine.Errors[0].Message);
        }
    }
}
