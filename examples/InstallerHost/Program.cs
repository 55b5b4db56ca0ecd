// Example of what an installer host (Windows Installer through InstallUtil) does with the
// installer action: loads InstallerActions.dll, creates the installer type it marks with
// RunInstaller(true), hands it an InstallContext with the command line's /name=value parameters
// (such as /targetdir=FOLDER) and runs install and commit, or uninstall with /u.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace InstallerHost
{
    public static class Program
    {
        /// <summary>
        /// InstallerHost.exe PATH/InstallerActions.dll [/u] [/targetdir=FOLDER]
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: InstallerHost.exe InstallerActions.dll [/u] [/targetdir=FOLDER]");
                return 2;
            }
            bool uninstall = args.Contains("/u");
            Run(args[0], args.Skip(1).Where(a => a != "/u").ToArray(), uninstall);
            Console.WriteLine((uninstall ? "Uninstalled " : "Installed and committed ") + args[0]);
            return 0;
        }

        public static void Run(string assemblyPath, string[] parameters, bool uninstall)
        {
            Type type = Assembly.LoadFrom(assemblyPath).GetTypes()
                .Single(t => typeof(Installer).IsAssignableFrom(t) && t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true);
            using (var installer = (Installer)Activator.CreateInstance(type))
            {
                installer.Context = new InstallContext();
                foreach (string parameter in parameters.Where(p => p.StartsWith("/") && p.Contains("=")))
                    installer.Context.Parameters[parameter.Substring(1, parameter.IndexOf('=') - 1)] = parameter.Substring(parameter.IndexOf('=') + 1);
                IDictionary state = new Hashtable();
                if (uninstall)
                {
                    installer.Uninstall(state);
                    Steps(installer, state, "OnBeforeUninstall", "OnAfterUninstall");
                }
                else
                {
                    installer.Install(state);
                    Steps(installer, state, "OnBeforeInstall", "OnAfterInstall");
                    installer.Commit(state);
                    Steps(installer, state, "OnCommitting", "OnCommitted");
                }
            }
        }

        /// <summary>
        /// Mono's Installer leaves Install, Commit and Uninstall empty, so there the host raises
        /// the steps they raise on Windows itself.
        /// </summary>
        private static void Steps(Installer installer, IDictionary state, params string[] steps)
        {
            if (Type.GetType("Mono.Runtime") == null)
                return;
            foreach (string step in steps)
            {
                try
                {
                    typeof(Installer).GetMethod(step, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { state });
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            }
        }
    }
}
