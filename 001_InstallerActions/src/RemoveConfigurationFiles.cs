// ReSharper disable LocalizableElement
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;

namespace InstallerActions;

/// <summary>
/// Registers a custom URL protocol when the installation is committed and removes it, along with a
/// machine-wide data folder, on uninstall. OnCommitted reads the "targetdir" installer parameter
/// and writes an XTRemote key under HKEY_CLASSES_ROOT whose open command launches XTRemote.exe from
/// that folder. Uninstalling tries to delete the XTRemote folder under CommonApplicationData before
/// the uninstall runs, then removes the registry key and tries the folder again afterwards. Every
/// registry and file failure is swallowed, so these steps never abort the installer.
/// </summary>
[RunInstaller(true)]
public class RemoveConfigurationFiles : Installer
{
    private IContainer? components;

    public RemoveConfigurationFiles() => InitializeComponent();

    protected override void OnCommitted(IDictionary savedState)
    {
        base.OnCommitted(savedState);

        // ReSharper disable once ArrangeStaticMemberQualifier
        if (Context!.Parameters.ContainsKey("targetdir"))
        {
            Install(Context.Parameters["targetdir"]);
        }
    }

    protected override void OnAfterUninstall(IDictionary savedState)
    {
        // The folder may already be gone from OnBeforeUninstall, in which case the second
        // DeleteFiles call finds Exists false and does nothing.
        Uninstall();

        try
        {
            DeleteFiles();
        }
        catch
        {
            // Possibly data still in use, whatever, nevermind!
        }

        base.OnAfterUninstall(savedState);
    }

    private static void Install(string? path)
    {
        if (!string.IsNullOrEmpty(path))
        {
            try
            {
                var applicationPath = Path.Combine(path, "XTRemote.exe");
                if (applicationPath != null)
                {
                    using var root = Registry.ClassesRoot.CreateSubKey("XTRemote")!;
                    // An empty value name sets the key's default value; the "URL Protocol" value
                    // is what makes Windows treat the key as a URL scheme.
                    root.SetValue(string.Empty, "URL: XTRemote Protocol");
                    root.SetValue("URL Protocol", string.Empty);
                    // Builds XTRemote\shell\open\command.
                    using var shell = root.CreateSubKey("shell")!;
                    using var open = shell.CreateSubKey("open")!;
                    using var command = open.CreateSubKey("command")!;
                    // Both parts are quoted so paths with spaces survive: a targetdir of
                    // C:\Program Files\X gives "C:\Program Files\X\XTRemote.exe" "%1", and Windows
                    // replaces %1 with the invoked URL.
                    command.SetValue(string.Empty, $"\"{applicationPath}\" \"%1\"");
                }
            }
            catch
            {
                // Ignore any exceptions encountered while creating the registry entries.
                // Things are going to be broken. Whatever!
            }
        }
    }

    private static void Uninstall()
    {
        try
        {
            // Passing false means a missing key raises no exception.
            Registry.ClassesRoot.DeleteSubKeyTree("XTRemote", false);
        }
        catch
        {
            // Ignore any exceptions encountered while deleting the registry entries.
            // Whatever! Maybe it's not there at all.
        }
    }

    protected override void OnBeforeUninstall(IDictionary savedState)
    {
        try
        {
            DeleteFiles();
        }
        catch
        {
            // Possibly data still in use, whatever, nevermind!
        }

        base.OnBeforeUninstall(savedState);
    }

    private static void DeleteFiles()
    {
        var dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XTRemote"));
        if (dir.Exists)
        {
            try
            {
                // Recursive deletion removes every file and subfolder beneath the data folder,
                // which is shared by all users rather than per-user.
                Directory.Delete(dir.FullName, true);
            }
            catch
            {
                // Ignore the exceptions
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components is not null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent() => components = new Container();
}
