/*
 * Checks how MorphCheckUtil.LaunchBrowser picks a browser from the HTTP open command in the
 * registry. Each test writes that command, launches an address, and reads back what a recording
 * script received.
 */
using Microsoft.Win32;
using Xunit;

namespace ZalriDor.PluginInstaller.Tests
{
    public class BrowserTests : TestMachine
    {
        /// <summary>
        /// Sets the default value of HTTP\shell\open\command below key in hive. The two are joined
        /// directly, so key is either empty or ends in a backslash.
        /// </summary>
        static void SetOpenCommand(RegistryKey hive, string key, string command)
        {
            using (RegistryKey open = hive.CreateSubKey(key + @"HTTP\shell\open\command"))
            {
                open.SetValue(null, command);
            }
        }

        [Fact]
        public void TheDialogsLink_OpensWithTheBrowserFromTheHttpOpenCommand()
        {
            // No app is registered, so Install shows the upgrade dialog and then throws, which
            // leaves the dialog's texts in DialogTexts.
            Assert.Throws<System.Configuration.Install.InstallException>(() => Install("3.4.0"));
            string link = DialogTexts.Find(text => text.StartsWith("http"));
            string browser = Script("browser.exe");
            SetOpenCommand(Registry.ClassesRoot, "", "\"" + browser + "\" -url %1");

            MorphCheckUtil.LaunchBrowser(null, link);

            Assert.Equal(link, WaitForLog(browser));
        }

        [Fact]
        public void LaunchBrowser_FallsBackToLocalMachineClasses_WhenClassesRootNamesNoExe()
        {
            string browser = Script("browser.exe");
            // This command names no .exe, so the test expects the LocalMachine SOFTWARE\Classes
            // command to be used instead.
            SetOpenCommand(Registry.ClassesRoot, "", "browser %1");
            SetOpenCommand(Registry.LocalMachine, @"SOFTWARE\Classes\", browser + " %1");

            MorphCheckUtil.LaunchBrowser(null, "http://www.example.com/");

            Assert.Equal("http://www.example.com/", WaitForLog(browser));
        }

        [Fact]
        public void LaunchBrowser_HandsTheAddressToTheShell_WhenTheBrowserFileIsMissing()
        {
            string address = Script("page");
            SetOpenCommand(Registry.ClassesRoot, "", Folder + "/missing.exe %1");

            MorphCheckUtil.LaunchBrowser(null, address);

            // The address is itself an executable script, so when the shell opens it the script
            // runs with no arguments and logs an empty line.
            Assert.Equal("", WaitForLog(address));
        }
    }
}
