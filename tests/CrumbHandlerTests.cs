/*
 * Tests how Install rewrites SBSSettings-7.xml from an install marker, which is a value under
 * SOFTWARE\ZalriDor\InstallInfo holding a setup file's path. Each test seeds the settings and a
 * marker, then runs Install with an empty version so no app check takes place. It then reads the
 * XML back and checks whether the marker is gone.
 */
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace ZalriDor.PluginInstaller.Tests
{
    public class CrumbHandlerTests : TestMachine
    {
        const string Settings =
            "<Settings>" +
            "<PURCHASEURL Buylink=\"old\" /><Store><PURCHASEURL Buylink=\"old\" /></Store>" +
            "<ADTYPE-SB Adtemplate=\"https://shop.example/sb?ad={0}%26affiliate=sb\" />" +
            "<ADTYPE-RN Adtemplate=\"https://shop.example/rn?ad={0}%26affiliate=rn\" />" +
            "<USEADID>3</USEADID>" +
            "</Settings>";

        /// <summary>
        /// The base constructor runs first and deletes DataFolder when it is empty, so the folder
        /// is created again before the settings are written.
        /// </summary>
        public CrumbHandlerTests()
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(SettingsFile, Settings);
        }

        static void SetMarker(RegistryKey hive, string name, string path)
        {
            using (RegistryKey key = hive.CreateSubKey(@"SOFTWARE\ZalriDor\InstallInfo"))
            {
                key.SetValue(name, path);
            }
        }

        /// <summary>
        /// The InstallInfo key must still exist, since OpenSubKey returns null for a missing key.
        /// Only the number of values left tells whether a marker remains.
        /// </summary>
        static bool HasMarker(RegistryKey hive)
        {
            using (RegistryKey key = hive.OpenSubKey(@"SOFTWARE\ZalriDor\InstallInfo"))
            {
                return key.GetValueNames().Length > 0;
            }
        }

        static XmlDocument ReadSettings()
        {
            XmlDocument settings = new XmlDocument();
            settings.Load(SettingsFile);
            return settings;
        }

        [Fact]
        public void Install_RewritesEveryBuylinkFromTheMarker_RecordsTheAd_AndRemovesTheMarker()
        {
            // The ad id 42 follows the last dash and comes before the optional .de part. No type
            // is named, so SB is expected.
            SetMarker(Registry.CurrentUser, "InstallFile1", "/downloads/VoicePack_setup-42.de.exe");

            Install("");

            XmlDocument settings = ReadSettings();
            foreach (XmlElement purchase in settings.GetElementsByTagName("PURCHASEURL"))
            {
                Assert.Equal("https://shop.example/sb?ad=42%26affiliate=sb", purchase.GetAttribute("Buylink"));
            }
            // The existing USEADID of 3 is replaced, not duplicated.
            Assert.Equal(1, settings.GetElementsByTagName("USEADID").Count);
            Assert.Equal("42", settings.GetElementsByTagName("USEADID")[0].InnerText);
            Assert.Equal("SB", settings.GetElementsByTagName("USEADTYPE")[0].InnerText);
            Assert.False(HasMarker(Registry.CurrentUser));
        }

        [Fact]
        public void Install_ReadsLocalMachineBeforeCurrentUser_AndCutsTheAffiliateForTypeRNWithAdOne()
        {
            // The LocalMachine marker wins over the CurrentUser one. Type RN with ad 1 should cut
            // the template before %26affiliate, and both markers should be removed.
            SetMarker(Registry.LocalMachine, "InstallFile1", "/downloads/VoicePack_setup-1-RN.exe");
            SetMarker(Registry.CurrentUser, "InstallFile2", "/downloads/VoicePack_setup-42.exe");

            Install("");

            XmlDocument settings = ReadSettings();
            Assert.Equal("https://shop.example/rn?ad=1", ((XmlElement)settings.GetElementsByTagName("PURCHASEURL")[0]).GetAttribute("Buylink"));
            Assert.Equal("RN", settings.GetElementsByTagName("USEADTYPE")[0].InnerText);
            Assert.False(HasMarker(Registry.LocalMachine));
            Assert.False(HasMarker(Registry.CurrentUser));
        }

        [Theory]
        [InlineData("/downloads/VoicePack_setup-beta.exe", true)]
        [InlineData("/downloads/VoicePackPro_setup-42.exe", false)]
        public void Install_LeavesTheSettings_ForANonNumericAdIdOrAnotherPrefix(string path, bool markerRemoved)
        {
            SetMarker(Registry.CurrentUser, "InstallFile1", path);

            Install("");

            // Beta is not a number, so the settings stay byte for byte but the marker is still
            // removed. The VoicePackPro prefix doesn't match the VoicePack app name, so that
            // marker is kept.
            Assert.Equal(Settings, File.ReadAllText(SettingsFile));
            Assert.Equal(markerRemoved, !HasMarker(Registry.CurrentUser));
        }
    }
}
