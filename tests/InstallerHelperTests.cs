/*
 * Tests the two jobs of InstallerHelper. The first is refusing to install unless the Uninstall
 * registry lists the product at the required version or later. The second is keeping Plugins.xml,
 * a Plugins root with one Plugin entry per PCode. Install adds an entry only after the check
 * passes. Uninstall removes the entry whose PCode equals the helper's productID and deletes the
 * file once nothing is left.
 */
using System.Configuration.Install;
using System.IO;
using System.Xml;
using Xunit;

namespace ZalriDor.PluginInstaller.Tests
{
    public class InstallerHelperTests : TestMachine
    {
        static XmlNodeList Plugins()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(PluginsFile);
            // Returns the Plugin children of the Plugins root, in file order.
            return doc.SelectNodes("Plugins/Plugin");
        }

        [Fact]
        public void Install_RecordsThePlugin_AppendsASecond_AndLeavesAListedPCode()
        {
            // DisplayName differs only in case from the product parameter, yet it is expected to
            // match. Version 3.4.2 meets the required 3.4.0.
            RegisterApp("Stand-in Host App", "3.4.2");

            Install("3.4.0", "VP-1");
            Install("3.4.0", "VP-2", "Second Pack");
            string before = File.ReadAllText(PluginsFile);
            // A PCode already listed leaves the file byte for byte, so the new name is ignored.
            Install("3.4.0", "VP-1", "Renamed Pack");

            Assert.Empty(DialogTexts);
            Assert.Equal(before, File.ReadAllText(PluginsFile));
            XmlNodeList plugins = Plugins();
            Assert.Equal(2, plugins.Count);
            Assert.Equal("Voice Pack", plugins[0]["Name"].InnerText);
            // ProductID comes from the productID parameter, which TestMachine.Install sets to 7,
            // and Assembly comes from the assembly parameter.
            Assert.Equal("7", plugins[0]["ProductID"].InnerText);
            Assert.Equal("VP-1", plugins[0]["PCode"].InnerText);
            Assert.Equal("/opt/plugins/VP-1.dll", plugins[0]["Assembly"].InnerText);
            Assert.Equal("VP-2", plugins[1]["PCode"].InnerText);
        }

        [Theory]
        [InlineData("Other App", "9.0.0")]
        [InlineData("Stand-in Host App", "3.3.9")]
        [InlineData("Stand-in Host App", "3.4")]
        public void Install_ShowsTheDialogAndAborts_WhenTheAppIsMissingOlderOrNotComparable(string displayName, string displayVersion)
        {
            // Each case is a failure: another name, a lower build, or a two-part version that
            // can't be compared with three parts. The dialog names the add-on and ends with the
            // required version, the exception message carries it, and nothing is written.
            RegisterApp(displayName, displayVersion);

            InstallException e = Assert.Throws<InstallException>(() => Install("3.4.0"));

            Assert.Contains("Voice Pack", DialogTexts);
            Assert.Contains(DialogTexts, text => text.EndsWith(" 3.4.0"));
            Assert.Contains("3.4.0", e.Message);
            Assert.False(File.Exists(PluginsFile));
        }

        [Fact]
        public void Install_WithAnEmptyOrMissingVersion_ChecksNothingAndRecordsNothing()
        {
            // An empty version and a missing version parameter both skip the check, with or
            // without installappname. No dialog shows and no file appears even though no app is
            // registered.
            Install("");
            Helper("7").Install(new System.Collections.Hashtable());
            InstallerHelper withAppName = Helper("7");
            withAppName.Context.Parameters["installappname"] = "VoicePack";
            withAppName.Install(new System.Collections.Hashtable());

            Assert.Empty(DialogTexts);
            Assert.False(File.Exists(PluginsFile));
        }

        [Theory]
        [InlineData("2.9.5", "2.10.0", true)]
        [InlineData("3.4.0.9", "3.4.0.1", true)]
        [InlineData("3.0.0", "2.9.9", false)]
        [InlineData("3.4.2", "3.4.1", false)]
        public void Install_ComparesMajorThenMinorThenBuildAsNumbers(string version, string displayVersion, bool accepted)
        {
            RegisterApp("Stand-in Host App", displayVersion);

            if (accepted)
            {
                Install(version);
            }
            else
            {
                Assert.Throws<InstallException>(() => Install(version));
            }

            Assert.Equal(accepted, File.Exists(PluginsFile));
        }

        [Theory]
        [InlineData("<Other />")]
        [InlineData("<Plugins><Plugin><Name>No Code</Name></Plugin></Plugins>")]
        public void Install_LeavesAPluginsFileWithoutRootOrPCodeAsItWas(string content)
        {
            RegisterApp("Stand-in Host App", "3.4.2");
            Directory.CreateDirectory(Path.GetDirectoryName(PluginsFile));
            // A root other than Plugins, or a Plugin without a PCode, is left exactly as written.
            File.WriteAllText(PluginsFile, content);

            Install("3.4.0");

            Assert.Equal(content, File.ReadAllText(PluginsFile));
        }

        [Fact]
        public void Uninstall_RemovesTheEntryWithThatPCode_AndDeletesTheFileWhenNoneRemain()
        {
            RegisterApp("Stand-in Host App", "3.4.2");
            Install("3.4.0", "VP-1");
            Install("3.4.0", "VP-2");

            Helper("VP-1").Uninstall(null);

            XmlNodeList plugins = Plugins();
            Assert.Equal(1, plugins.Count);
            Assert.Equal("VP-2", plugins[0]["PCode"].InnerText);

            Helper("VP-2").Uninstall(null);

            Assert.False(File.Exists(PluginsFile));
        }

        [Theory]
        [InlineData("<Other />", false)]
        [InlineData("<Plugins><Plugin><PCode>VP-2</PCode></Plugin></Plugins>", true)]
        public void Uninstall_DeletesAFileWithoutRoot_AndKeepsOtherEntries(string content, bool kept)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PluginsFile));
            File.WriteAllText(PluginsFile, content);

            // A file with a root other than Plugins is deleted outright. An entry with another
            // PCode keeps the file.
            Helper("VP-1").Uninstall(null);

            Assert.Equal(kept, File.Exists(PluginsFile));
        }
    }
}
