/*
 * Custom install actions for an add-on, driven by named parameters in the install context. Install
 * first lets CrumbHandler rewrite the product's settings file from an install marker. Then, if a
 * product name and minimum version are given, it scans the machine's Uninstall registry entries
 * for that product. A match with a high enough version registers the add-on in Plugins.xml under
 * the ZalriDor data folder; no match shows FormMorphVOXUpdate and aborts with InstallException.
 * Uninstall removes the matching entry from the same Plugins.xml, deleting the file once it is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections;
using Microsoft.Win32;
using System.Windows.Forms;

namespace ZalriDor.PluginInstaller
{
    /// <summary>
    /// RunInstaller(true) is what lets installer tools find this class and call its Install and
    /// Uninstall overrides.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerHelper : Installer
    {
        /// <summary>
        /// Created in InitializeComponent and disposed in Dispose; nothing else is added to it.
        /// </summary>
        private IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }

        public InstallerHelper()
        {
            InitializeComponent(); 
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // The base call runs first, so any nested installers and install events happen before
            // the checks below can throw.
            base.Install(stateSaver);
            bool verifyMVPro = false;

            // Context.Parameters returns null for a key that was not passed, which the
            // IsNullOrEmpty checks below rely on.
            string friendlyName = Context.Parameters["addon"];
            string productName  = Context.Parameters["product"];
            string productID   = Context.Parameters["productID"];
            string productMinVerStr = Context.Parameters["version"];
            string productCode = Context.Parameters["pcode"];
            string assemblyPath = Context.Parameters["assembly"];
            string installAppName = Context.Parameters["installappname"];

            int prodId;
            // The settings update runs only with an installappname value and a numeric productID
            // (for example "12" becomes 12, "abc" skips it). It happens before the version check,
            // so it takes effect even when the install is aborted later.
            if (!string.IsNullOrEmpty(installAppName) &&
                 int.TryParse(productID, out prodId)) 
            {
                CrumbHandler.InstallCrumbUpdate(prodId, installAppName);
            }

            // Without both a product name and a minimum version, no check is made and no
            // Plugins.xml entry is written, but the install still succeeds.
            if (!string.IsNullOrEmpty(productName) && !string.IsNullOrEmpty(productMinVerStr))
            {
                try
                {
                    //
                    // Check for the app we're looking for.
                    //
                    RegistryKey localMachine = Registry.LocalMachine;
                    // If this key is missing, OpenSubKey gives null and the next line throws; the
                    // empty catch then leaves verifyMVPro false, so the install aborts.
                    RegistryKey uninstallKey = localMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
                    string[] productKeys = uninstallKey.GetSubKeyNames();

                    foreach (string productKey in productKeys)
                    {
                        RegistryKey product = uninstallKey.OpenSubKey(productKey);

                        //
                        // Get the Dsplay Name
                        //
                        object dnObj = product.GetValue("DisplayName");
                        // The is-string test alone already rules out null, and it skips entries
                        // whose DisplayName is stored as another type.
                        if (dnObj != null && dnObj is string)
                        {
                            // Check our product.
                            string displayName = (string)dnObj;
                            // Names are compared case-insensitively by lowering both sides.
                            if (productName.ToLower() == displayName.ToLower())
                            {
                                // Get the Display Version
                                object dvObj = product.GetValue("DisplayVersion");
                                if (dvObj != null && dvObj is string)
                                {
                                    string displayVersion = (string)dvObj;

                                    // Compare the versions.
                                    int compare = CompareVersions(productMinVerStr, displayVersion);
                                    // CompareVersions returns 1 or 0 when the installed version is
                                    // newer than or equal to the minimum. For example, minimum
                                    // "2.0.5" and installed "2.1.0" give 1. If several entries
                                    // match, AddUninstallLink runs once for each, but its PCode
                                    // check keeps the file to one entry.
                                    if (compare >= 0)
                                    {
                                        verifyMVPro = true;
                                        AddUninstallLink(friendlyName, productID, productCode, assemblyPath);
                                    }
                                }
                            }
                        }
                        // Any exception in this loop, such as a version with fewer than three
                        // parts, ends the whole scan through the catch below. A match found
                        // earlier still counts.
                        product.Close();
                    }
                    uninstallKey.Close();
                }
                catch
                {
                }

                //
                // if we did not find the app or we found it with a version that was not sufficient, throw an error to
                // abort the installation.
                //
                if (!verifyMVPro)
                {
                    // The dialog is modal, so the exception that aborts the install is thrown only
                    // after the user dismisses it.
                    FormMorphVOXUpdate msgForm = new FormMorphVOXUpdate(friendlyName, productMinVerStr);
                    msgForm.TopMost = true;
                    msgForm.ShowDialog();
                    msgForm.Dispose();
                    // abort installation
                    throw new InstallException("Installation Aborted: Upgrade to MorphVOX Pro version " + productMinVerStr + " is required.");
                }
            }
            
        }

        /// <summary>
        /// Returns 1 if target is newer than source, -1 if older and 0 if equal, comparing major,
        /// then minor, then build. Each string needs at least three dot-separated integers: fewer
        /// parts throw IndexOutOfRangeException, non-numeric parts throw FormatException, and a
        /// fourth part is ignored. For example, source "3.2.1" and target "3.2.0" tie on major and
        /// minor, and build 0 &lt; 1 gives -1.
        /// </summary>
        private int CompareVersions(string source, string target)
        {
            int result = 0;

            // source
            string[] sourceArry = source.Split('.');
            int sourceMajor = int.Parse(sourceArry[0]);
            int sourceMinor = int.Parse(sourceArry[1]);
            int sourceBuild = int.Parse(sourceArry[2]);


            // target
            string[] targetArry = target.Split('.');
            int targetMajor = int.Parse(targetArry[0]);
            int targetMinor = int.Parse(targetArry[1]);
            int targetBuild = int.Parse(targetArry[2]);

            //
            // Major?
            //
            if (targetMajor > sourceMajor)
            {
                result = 1;
            }
            else if (targetMajor < sourceMajor)
            {
                result = -1;
            }
            //
            // Minor
            //
            else if (targetMinor > sourceMinor)
            {
                result = 1;
            }
            else if (targetMinor < sourceMinor)
            {
                result = -1;
            }
            //
            // Build
            //
            else if (targetBuild > sourceBuild)
            {
                result = 1;
            }
            else if (targetBuild < sourceBuild)
            {
                result = -1;
            }
            else
            {
                result = 0;
            }

            return result;
        }

        /// <summary>
        /// Adds one &lt;Plugin&gt; entry per PCode to ZalriDor\Plugins\Plugins.xml under the data
        /// folder. An existing entry with the same PCode is left as it is, name and assembly
        /// included. Any failure is swallowed, so the install still succeeds without the entry.
        /// </summary>
        private void AddUninstallLink(string name, string productID, string pcode, string assembyPath)
        {
            //<Plugins>
            //    <Plugin>
            //        <Name>[FRIENDLY_NAME]</Name>
            //        <ProductID>[NUMBER]</ProductID>
            //        <PCode>A</PCode>
            //        <Assembly>[ASSEMBLY]</Assembly>
            //    </Plugin>

            string baseFolder = string.Empty;
            // ApplicationData is tried only if reading CommonApplicationData throws. If both fail,
            // baseFolder stays empty and nothing is written.
            try
            {
                string commonApplicationData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                baseFolder += commonApplicationData;
            }
            catch
            {
                try
                {
                    string appApplicationData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                    baseFolder += appApplicationData;
                }
                catch 
                {
                }
            }

            try
            {
                if (baseFolder != string.Empty)
                {
                    // Each folder level is created on demand, so a first install on a clean
                    // machine still gets the full ZalriDor\Plugins path.
                    if (!Directory.Exists(baseFolder))
                    {
                        Directory.CreateDirectory(baseFolder);
                    }

                    string companyFolder = Path.Combine(baseFolder, "ZalriDor");
                    if (!Directory.Exists(companyFolder))
                    {
                        Directory.CreateDirectory(companyFolder);
                    }


                    string pluginsFolder = Path.Combine(companyFolder, "Plugins");
                    if (!Directory.Exists(pluginsFolder))
                    {
                        Directory.CreateDirectory(pluginsFolder);
                    }


                    // the Plugin Helper will read this file to determine which plug-ins are installed
                    string xmlFilePath = Path.Combine(pluginsFolder, "Plugins.xml");
                    if (File.Exists(xmlFilePath))
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(xmlFilePath);

                        // Only a root element named Plugins is used. If the file has another root,
                        // it is left unchanged and no entry is added.
                        XmlNode root = doc.SelectSingleNode("Plugins");
                        if (root != null)
                        {
                            XmlNodeList childernNodes = root.SelectNodes("Plugin");
                            bool found = false;
                            foreach (XmlNode plugin in childernNodes)
                            {
                                XmlNode nameNode = plugin.SelectSingleNode("Name");
                                XmlNode idNode = plugin.SelectSingleNode("ProductID");
                                XmlNode codeNode = plugin.SelectSingleNode("PCode");
                                // The PCode text alone decides whether an entry exists. A Plugin
                                // element without a PCode child makes this line throw, and the
                                // outer catch then leaves the file unchanged.
                                if (codeNode.InnerText == pcode)
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                // append the node
                                XmlNode pluginNode = CreatePluginNode(doc, name, productID, pcode, assembyPath);
                                // The document is saved only when a new entry is appended, so
                                // rerunning the install with the same PCode leaves the file
                                // untouched.
                                root.AppendChild(pluginNode);
                                doc.Save(xmlFilePath);
                            }
                        }
                    }
                    else
                    {
                        // create the file.
                        XmlDocument doc = new XmlDocument();
                        // The root element is attached to the document only after its first Plugin
                        // child is built, so the new file always has exactly one entry.
                        XmlNode root = doc.CreateElement("Plugins");
                        XmlNode pluginNode = CreatePluginNode(doc, name, productID, pcode, assembyPath);
                        root.AppendChild(pluginNode);
                        doc.AppendChild(root);
                        doc.Save(xmlFilePath);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a detached Plugin element with Name, ProductID, PCode and Assembly children in
        /// that order; the caller must append it to a node of the same document.
        /// </summary>
        private XmlNode CreatePluginNode(XmlDocument xmlDoc, string name, string productID, string pcode, string assemblyPath)
        {

            // <Plugin>
            //    <Name>[FRIENDLY_NAME]</Name>
            //    <ProductID>[NUMBER]</ProductID>
            //    <PCode></PCode>
            //    <Assembly></Assembly>
            // </Plugin>

            XmlNode plugin = xmlDoc.CreateElement("Plugin");

            XmlNode friendlyName = xmlDoc.CreateElement("Name");
            friendlyName.InnerText = name;
            plugin.AppendChild(friendlyName);

            XmlNode pID = xmlDoc.CreateElement("ProductID");
            pID.InnerText = productID;
            plugin.AppendChild(pID);
            
            XmlNode productCode = xmlDoc.CreateElement("PCode");
            productCode.InnerText = pcode;
            plugin.AppendChild(productCode);

            XmlNode assembly = xmlDoc.CreateElement("Assembly");
            assembly.InnerText = assemblyPath;
            plugin.AppendChild(assembly);

            return plugin;
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);

            // The productID parameter is what gets matched against each entry's PCode text in
            // RemoveUninstallLink.
            string productCode = Context.Parameters["productID"];
            RemoveUninstallLink(productCode);
        }

        private void RemoveUninstallLink(string productCode)
        {
            // The folder is resolved the same way as in AddUninstallLink, so both methods reach
            // the same Plugins.xml.
            string baseFolder = string.Empty;
            try
            {
                string commonApplicationData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                baseFolder += commonApplicationData;
            }
            catch
            {
                try
                {
                    string appApplicationData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                    baseFolder += appApplicationData;
                }
                catch
                {
                }
            }

            if (baseFolder != string.Empty)
            {
                try
                {
                    string companyFolder = Path.Combine(baseFolder, "ZalriDor");
                    string pluginsFolder = Path.Combine(companyFolder, "Plugins");
                    if (Directory.Exists(pluginsFolder))
                    {
                        // the Plugin Helper will read this file to determine which plug-ins are installed
                        string xmlFilePath = Path.Combine(pluginsFolder, "Plugins.xml");
                        if (File.Exists(xmlFilePath))
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.Load(xmlFilePath);

                            XmlNode root = doc.SelectSingleNode("Plugins");

                            // This holds the count before removal. The break below means only the
                            // first matching entry is removed, and it stops the loop right after
                            // the node list has been changed.
                            int totalPlugins = 0;
                            if (root != null)
                            {
                                XmlNodeList childernNodes = root.SelectNodes("Plugin");
                                totalPlugins = childernNodes.Count;

                                foreach (XmlNode plugin in childernNodes)
                                {
                                    XmlNode codeNode = plugin.SelectSingleNode("PCode");
                                    if (codeNode.InnerText == productCode)
                                    {
                                        root.RemoveChild(plugin);
                                        totalPlugins--;
                                        break;
                                    }
                                }
                            }
                            // For example, 2 entries with one removed leaves 1, so the file is
                            // saved; 1 entry removed leaves 0, so the file is deleted. A file
                            // without a Plugins root also counts 0 and is deleted.
                            if (totalPlugins > 0)
                            {
                                doc.Save(xmlFilePath);
                            }
                            else
                            {
                                // no more to save so delete the file
                                File.Delete(xmlFilePath);
                            }

                        }
                    }
                }
                catch
                {
                }
            }
        }
    }
}
