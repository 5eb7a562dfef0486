// Stand-in for the .NET Framework's installutil, which Mono cannot stand in for with this installer:
// Mono's installutil never sets Installer.Context, rejects /target=, and Mono's Installer.Install
// is an empty stub. This does the host's part: it loads the assembly, creates each
// [RunInstaller(true)] installer, sets its Context from the command line ("/target=DIR" reaches
// the installer as the parameter "target"), and calls OnBeforeInstall and OnAfterInstall, or with
// /u OnBeforeUninstall and OnAfterUninstall, as Install and Uninstall would.
// Usage: mono installutil.exe [/u] [/name=value ...] assembly.dll
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

static class InstallUtil
{
    static int Main(string[] args)
    {
        // The assembly comes last; on Unix its path starts with "/" as the options do.
        bool uninstall = false;
        string assemblyPath = args[args.Length - 1];
        List<string> parameters = new List<string>();
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "/u" || args[i] == "/uninstall")
                uninstall = true;
            else
                parameters.Add(args[i].TrimStart('/'));
        }

        try
        {
            InstallContext context = new InstallContext(null, parameters.ToArray());
            // Mono lowercases the values too; the host lowercases only the names.
            foreach (string parameter in parameters)
            {
                int equals = parameter.IndexOf('=');
                if (equals > 0)
                    context.Parameters[parameter.Substring(0, equals)] = parameter.Substring(equals + 1);
            }
            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (run == null || !run.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
                    continue;

                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                IDictionary state = new Hashtable();
                Call(installer, uninstall ? "OnBeforeUninstall" : "OnBeforeInstall", state);
                Call(installer, uninstall ? "OnAfterUninstall" : "OnAfterInstall", state);
            }
            return 0;
        }
        catch (TargetInvocationException ex)
        {
            Console.Error.WriteLine(ex.InnerException);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
        }
        return 1;
    }

    static void Call(Installer installer, string name, IDictionary state)
    {
        typeof(Installer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installer, new object[] { state });
    }
}
