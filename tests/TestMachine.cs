/*
 * Gives every test a private registry and clean data folders. The static constructor points Mono's
 * registry at a folder named after the process id. Dispose, which the constructor also calls
 * first, removes the keys and files the tests write. RegisterApp and Install act as the host
 * would, and the upgrade dialog is answered from Application.Idle. Script and WaitForLog capture
 * the arguments a launched process received.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share the registry and /usr/share/ZalriDor, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalriDor.PluginInstaller.Tests
{
    /// <summary>
    /// Puts LocalMachine and ClassesRoot in a temporary folder, and clears what the tests write
    /// there, in ~/.mono/registry and in /usr/share/ZalriDor before and after each test.
    /// </summary>
    public class TestMachine : IDisposable
    {
        /// <summary>
        /// The process id keeps separate test runs from sharing a registry or scripts.
        /// </summary>
        public static readonly string Folder = "/tmp/zalridor-tests-" + Process.GetCurrentProcess().Id;
        public static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalriDor");
        public static readonly string PluginsFile = Path.Combine(DataFolder, "Plugins", "Plugins.xml");
        public static readonly string SettingsFile = Path.Combine(DataFolder, "SBSSettings-7.xml");

        /// <summary>
        /// A static constructor runs before the first instance, so the variable is set before
        /// Dispose first touches Registry.
        /// </summary>
        static TestMachine()
        {
            // Mono reads it at the first registry access.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
        }

        public TestMachine()
        {
            // Leftovers from an aborted run are cleared first. Folder is then recreated because
            // Dispose deleted it.
            Dispose();
            Directory.CreateDirectory(Folder);
        }

        public void Dispose()
        {
            // With false, a missing key is not an error, so Dispose also works on a fresh
            // registry.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.ClassesRoot.DeleteSubKeyTree("HTTP", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\ZalriDor", false);
            // Unlike the LocalMachine tree, the CurrentUser SOFTWARE key is removed only when it
            // has neither subkeys nor values.
            RegistryKey software = Registry.CurrentUser.OpenSubKey("SOFTWARE");
            if (software != null && software.SubKeyCount + software.ValueCount == 0)
            {
                software.Close();
                Registry.CurrentUser.DeleteSubKey("SOFTWARE");
            }
            File.Delete(PluginsFile);
            File.Delete(SettingsFile);
            // The Plugins subfolder goes first, because DataFolder can only be empty once that
            // subfolder is gone. Folders holding anything else stay.
            foreach (string folder in new[] { Path.GetDirectoryName(PluginsFile), DataFolder })
            {
                if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
                {
                    Directory.Delete(folder);
                }
            }
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }

        public static void RegisterApp(string displayName, string displayVersion)
        {
            // A fresh GUID gives every call its own Uninstall entry, so several apps can be
            // registered side by side.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Guid.NewGuid()))
            {
                key.SetValue("DisplayName", displayName);
                key.SetValue("DisplayVersion", displayVersion);
            }
        }

        public static InstallerHelper Helper(string productID)
        {
            InstallerHelper helper = new InstallerHelper();
            helper.Context = new InstallContext();
            helper.Context.Parameters["productID"] = productID;
            return helper;
        }

        /// <summary>
        /// Each Install replaces this list, so it holds only the last call's texts. It is empty
        /// when no dialog showed.
        /// </summary>
        public static List<string> DialogTexts = new List<string>();

        /// <summary>
        /// Runs Install as the host does. When the upgrade dialog shows, its texts are kept in
        /// DialogTexts and OK is pressed.
        /// </summary>
        public static void Install(string version, string pcode = "VP-1", string addon = "Voice Pack")
        {
            InstallerHelper helper = Helper("7");
            helper.Context.Parameters["addon"] = addon;
            helper.Context.Parameters["product"] = "stand-in host app";
            helper.Context.Parameters["version"] = version;
            helper.Context.Parameters["pcode"] = pcode;
            helper.Context.Parameters["assembly"] = "/opt/plugins/" + pcode + ".dll";
            helper.Context.Parameters["installappname"] = "VoicePack";
            // The handler keeps a reference to this call's own list rather than to the field.
            List<string> dialogTexts = DialogTexts = new List<string>();
            EventHandler pressOK = (sender, e) =>
            {
                // Idle fires again and again while the modal dialog's loop runs. The empty-list
                // check makes only the first pass with an open form record every control's text
                // and click the last Button found.
                if (dialogTexts.Count == 0 && Application.OpenForms.Count > 0)
                {
                    Button ok = null;
                    foreach (Control control in Application.OpenForms[0].Controls)
                    {
                        dialogTexts.Add(control.Text);
                        ok = control as Button ?? ok;
                    }
                    ok.PerformClick();
                }
            };
            Application.Idle += pressOK;
            try
            {
                helper.Install(new System.Collections.Hashtable());
            }
            finally
            {
                // Detaching in finally keeps a throwing Install from leaving the handler to answer
                // a dialog in a later test.
                Application.Idle -= pressOK;
            }
        }

        /// <summary>
        /// Writes a script that records the arguments it gets to its own path plus ".log".
        /// </summary>
        public static string Script(string name)
        {
            string path = Path.Combine(Folder, name);
            // The script joins its arguments with spaces. Writing to .tmp and then renaming means
            // WaitForLog never reads a half-written log.
            File.WriteAllText(path, "#!/bin/sh\necho \"$*\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.log\"\n");
            // The script must be executable to run as a browser command or be opened by the shell.
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        public static string WaitForLog(string script)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, because the script runs in
            // another process. It returns null when no log appears, otherwise the text trimmed of
            // echo's newline.
            for (int i = 0; i < 100 && !File.Exists(script + ".log"); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(script + ".log") ? File.ReadAllText(script + ".log").Trim() : null;
        }
    }
}
