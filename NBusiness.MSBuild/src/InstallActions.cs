using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;

namespace NBusiness.MSBuild {
  /// <summary>
  /// Custom install actions for NBusiness MSBuild logic.
  /// </summary>
  [RunInstaller(true)]
  public class InstallActions : Installer {
    private const string _NBusinessPath = "<NBusinessPath>{0}</NBusinessPath>";
    private const string _MSBuildPath = @"MSBuild\NBusiness\ESharp\2.0\ESharp.targets";
    private const string _VsIdeKey = @"SOFTWARE\Microsoft\VisualStudio\8.0";

    private IContainer components;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing && (components != null))
        components.Dispose();
      base.Dispose(disposing);
    }

    /// <summary>
    /// Initialize the component.
    /// </summary>
    private void InitializeComponent() {
      components = new System.ComponentModel.Container();
    }

    /// <summary>
    /// Create an instance of the class.
    /// </summary>
    public InstallActions() {
      InitializeComponent();
    }

    /// <summary>
    /// Replace path to NBusiness with appropriate
    /// value and refresh Visual Studio registry
    /// and configuration.
    /// </summary>
    protected override void OnAfterInstall(IDictionary savedState) {
      ReplaceNBusinessTargetsPath();
      RunVisualStudioSetup();

      base.OnAfterInstall(savedState);
    }

    /// <summary>
    /// Refresh Visual Studio registry and
    /// configuration.
    /// </summary>
    protected override void OnAfterUninstall(IDictionary savedState) {
      RunVisualStudioSetup();

      base.OnAfterUninstall(savedState);
    }

    /// <summary>
    /// Replace path to NBusiness with appropriate
    /// value.
    /// </summary>
    private void ReplaceNBusinessTargetsPath() {
      try {
        // Without a "target" parameter, the targets file is left untouched.
        if (Context.Parameters.ContainsKey("target")) {
          string path = Context.Parameters["target"];
          string filePath =
            Path.Combine(Environment.GetFolderPath(
              Environment.SpecialFolder.ProgramFiles),
              _MSBuildPath);
          // If the targets file is absent, nothing is written and no message is shown.
          if (File.Exists(filePath)) {
            string content = File.ReadAllText(filePath);
            // Only the exact text "<NBusinessPath>.</NBusinessPath>" is replaced, so a second run
            // finds nothing and rewrites the file unchanged. For example, a target of C:\Tools
            // gives "<NBusinessPath>C:\Tools</NBusinessPath>".
            content = content.Replace(
              String.Format(_NBusinessPath, "."),
              String.Format(_NBusinessPath, path));
            File.WriteAllText(filePath, content);
          }
        }
      }
      catch (Exception ex) {
        // The error is shown and swallowed, so the install still succeeds.
        MessageBox.Show(ex.ToString());
      }
    }

    /// <summary>
    /// Refresh Visual Studio registry and
    /// configuration.
    /// </summary>
    private void RunVisualStudioSetup() {
      try {
        string path;
        using (RegistryKey key = 
          Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_VsIdeKey))
          // A missing key or InstallDir value makes this throw. The catch below shows it and lets
          // the install finish.
          path = (string)key.GetValue("InstallDir");
        using (Process proc = new Process()) {
          proc.StartInfo.FileName =
            Path.GetFullPath(
              Path.Combine(path, "devenv.exe"));
          proc.StartInfo.Arguments = " /setup";
          proc.StartInfo.CreateNoWindow = true;
          proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
          // On Windows NT version 6 or later, "runas" asks for elevation before devenv starts.
          if (IsVista)
            proc.StartInfo.Verb = "runas";
          proc.Start();
          Context.LogMessage("Refreshing visual studio packages...");
          // Int32.MaxValue milliseconds is about 24.8 days, so this effectively waits until devenv
          // exits.
          proc.WaitForExit(Int32.MaxValue);
        }
      }
      catch (Exception ex) {
        MessageBox.Show(ex.ToString());
      }
    }

    /// <summary>
    /// Returns true if the installer is
    /// running on Vista or higher.
    /// </summary>
    private static bool IsVista {
      get {
        return
          (Environment.OSVersion.Version.Major >= 6 &&
          Environment.OSVersion.Platform == PlatformID.Win32NT);
      }
    }
  }
}
