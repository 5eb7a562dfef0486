using System;
using System.CodeDom.Compiler;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Web.UI;
using NBusiness.CodeDom.Compiler;
using NBusiness.Data;
using NBusiness.ESharp.Compiler;
using Xunit;

// The tests share one SQLite file and one compiled example assembly.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NBusiness.Tests
{
    /// <summary>
    /// The example entities (example/Shop/Shop.es), compiled once into the test folder so that
    /// they load by the name "Shop", and the example database (example/Web/Shop.sql).
    /// </summary>
    static class ShopExample
    {
        public static readonly string Root = FindRoot();
        static Assembly _assembly;

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "example")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static Assembly Assembly
        {
            get
            {
                if (_assembly == null)
                {
                    EntityCompilerParameters parameters = new EntityCompilerParameters();
                    parameters.OutputAssembly = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Shop.dll");
                    parameters.ReferencedAssemblies.Add(typeof(EntityBase).Assembly.Location);
                    EntityResourceFile file = new EntityResourceFile();
                    file.FileName = Path.Combine(Root, "example/Shop/Shop.es");
                    CompilerResults results = new ESharpProvider().CompileAssemblyFromFiles(parameters, new[] { file });
                    Assert.Empty(results.Errors);
                    _assembly = Assembly.Load("Shop");
                }
                return _assembly;
            }
        }

        public static dynamic New(string typeName)
        {
            return Activator.CreateInstance(Assembly.GetType("Shop." + typeName));
        }

        public static dynamic Fetch(string collectionName)
        {
            dynamic collection = New(collectionName);
            collection.Fetch();
            return collection;
        }

        /// <summary>
        /// Makes a page the way the example's host does. Unhosted, Mono's System.Web puts in place
        /// of the test's App.config a configuration system that reads only the machine's files, so
        /// the test's one is put back.
        /// </summary>
        public static Page NewPage()
        {
            FieldInfo system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object own = system.GetValue(null);
            Page page = new Page();
            system.SetValue(null, own);
            return page;
        }

        /// <summary>
        /// Compiles the entities when they are not yet, and lays the database named by the
        /// NBusiness connection string anew from Shop.sql and the SQL given.
        /// </summary>
        public static void Prepare(string sql = "")
        {
            Assert.NotNull(Assembly);
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["NBusiness"];
            File.Delete("nbusiness-tests.db");
            using (DbConnection connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection())
            {
                connection.ConnectionString = settings.ConnectionString;
                connection.Open();
                DbCommand command = connection.CreateCommand();
                command.CommandText = File.ReadAllText(Path.Combine(Root, "example/Web/Shop.sql")) + sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
