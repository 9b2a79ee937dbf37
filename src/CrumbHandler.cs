using System;
using System.Xml;
using System.IO;
using Microsoft.Win32;

namespace ZalriDor.PluginInstaller
{
  /// <summary>
  /// Reads an install marker file path stored under SOFTWARE\ZalriDor\InstallInfo, checking
  /// LocalMachine before CurrentUser. The file name carries an ad id and type. These are used to
  /// rewrite the Buylink in SBSSettings-&lt;id&gt;.xml, and then the marker is removed.
  /// </summary>
  class CrumbHandler
  {
    private static string _purchaseNode = "PURCHASEURL";
    private static string _buyLink = "Buylink";
    private static string _adTemplate = @"Adtemplate";
    private const string _companyFolder = @"ZalriDor";
    private static string _sbKey = @"SOFTWARE\ZalriDor";
    private static string _installInfoKey = @"InstallInfo";
    private static string _installFileKey = @"InstallFile";
    private static string _useAdId = "USEADID";
    private static string _useAdType = "USEADTYPE";
    private static string _adTypeSB = "SB";
    private static string _adTypeRN = "RN";

    /// <summary>
    /// All exceptions are swallowed, so a marker problem never affects the install.
    /// </summary>
    public static void InstallCrumbUpdate(int prodID, string installerPrefix)
    {
      try
      {
        int adid;
        string adType;
        // look for the install crumb.
        if (GetInstallCrumbInfo(prodID, installerPrefix, out adid, out adType))
        {
          UpdateAdid(prodID, installerPrefix, adid, adType);
        }
      }
      catch { }

    }

    /// <summary>
    /// Expects a name of the form prefix-adid[-type][.xx].ext. For example, "Pre_a-42-RN.de.exe"
    /// trims to "Pre_a-42-RN" and yields adid 42, type "RN". "Pre_a-42" yields type "SB". A name
    /// under three characters throws, and the caller catches it.
    /// </summary>
    private static bool GetInstallCrumbInfo(int prodID, string installerPrefix, out int adid, out string adType)
    {
      bool retValue = false;
      adid = 0;
      adType = string.Empty;
      string filePath = CheckForInstallCrumb(prodID, installerPrefix);
      if (filePath.Length > 0)
      {
        char[] sep = new char[] { '-' };
        string fileName = Path.GetFileNameWithoutExtension(filePath);
        // some names carry a second, two-character extension.
        if ('.' == fileName[fileName.Length - 3])
        {
          // trim it off.
          fileName = fileName.Substring(0, fileName.Length - 3);
        }
        string[] parts = fileName.Split(sep);
        if (parts.Length > 1)
        {
          try
          {
            // A non-numeric ad id, or a name with no '-', deletes the marker so it is not read
            // again.
            adid = int.Parse(parts[1]);
            if (parts.Length > 2)
            {
              adType = parts[2];
            }
            else
            {
              adType = _adTypeSB;
            }
            retValue = true;
          }
          catch
          {
            DeleteInstallCrumb(prodID, installerPrefix);
          }
        }
        else
        {
          // file exists, but has no type value in the name.
          DeleteInstallCrumb(prodID, installerPrefix);
        }
      }
      return retValue;
    }

    /// <summary>
    /// The marker is deleted only after the settings file was updated, so a failed update leaves it
    /// for a later run.
    /// </summary>
    private static void UpdateAdid(int prodID, string installerPrefix, int adid, string adType)
    {
      string adTemplate = GetPurchaseTemplate(prodID, adType);
      if (adTemplate.Length > 0)
      {
        // {0} in the template is replaced by the ad id. For example, "...?id={0}" with 42 gives
        // "...?id=42". Other braces in the template make string.Format throw.
        string newURL = string.Format(adTemplate, adid);
        // strip the affiliate info for this ad type and ad id.
        if (adType == _adTypeRN && 1 == adid)
        {
          // For type RN with ad id 1, everything from the URL-encoded "&affiliate" onward is cut
          // off.
          int pos = newURL.IndexOf("%26affiliate");
          if (pos >= 0)
          {
            newURL = newURL.Substring(0, pos);
          }
        }
        if (UpdatePurchaseNode(prodID, newURL, adid, adType))
        {
          DeleteInstallCrumb(prodID, installerPrefix);
        }
      }
    }

    /// <summary>
    /// Sets Buylink on every PURCHASEURL element that has it. USEADID and USEADTYPE are then
    /// recorded, reusing the first existing element of each. The file is saved only if at least one
    /// Buylink changed, and false is returned on any failure, including a missing settings file.
    /// </summary>
    private static bool UpdatePurchaseNode(int prodID, string url, int adid, string adType)
    {
      bool retValue = false;
      try
      {
        string settingsFolder = GetSettingsPathForRead(prodID);
        XmlDocument settings = new XmlDocument();
        settings.Load(settingsFolder);

        //<PURCHASEURL Buylink="[URL]"></PURCHASEURL>
        XmlNodeList purchaseNodes = settings.GetElementsByTagName(_purchaseNode);

        foreach (XmlNode purchaseNode in purchaseNodes)
        {
          XmlAttributeCollection attrs = purchaseNode.Attributes;
          XmlNode link = attrs.GetNamedItem(_buyLink);
          if (link != null)
          {
            link.Value = url;
            retValue = true;
          }
        }

        if (retValue)
        {
          // record the adid that we are using into the settings file.
          purchaseNodes = settings.GetElementsByTagName(_useAdId);
          if (purchaseNodes.Count > 0)
          {
            // just modify the first instance so we don't try to add another one.
            purchaseNodes[0].InnerText = adid.ToString();
          }
          else
          {
            XmlNode newAdid = settings.CreateElement(_useAdId);
            newAdid.InnerText = adid.ToString();
            settings.DocumentElement.AppendChild(newAdid);
          }
          // record the add type that we are using into the settings file.
          purchaseNodes = settings.GetElementsByTagName(_useAdType);
          if (purchaseNodes.Count > 0)
          {
            // just modify the first instance so we don't try to add another one.
            purchaseNodes[0].InnerText = adType;
          }
          else
          {
            XmlNode newAdType = settings.CreateElement(_useAdType);
            newAdType.InnerText = adType;
            settings.DocumentElement.AppendChild(newAdType);
          }
          // save the updated settings file.
          settings.Save(settingsFolder);
        }
      }
      catch
      {
        retValue = false;
      }
      return retValue;
    }

    /// <summary>
    /// Looks only under CommonApplicationData, with no per-user fallback. A missing file gives an
    /// empty string, which makes the callers' Load throw.
    /// </summary>
    private static string GetSettingsPathForRead(int prodID)
    {
      string filePath = null;

      // file name to search for.
      string candidate = CreateSettingsBaseName(prodID);

      // build the company folder name.
      string fullPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), _companyFolder);

      // build the full name & path.
      filePath = Path.Combine(fullPath, candidate);

      // check the file exists.
      if (!File.Exists(filePath))
      {
        filePath = string.Empty;
      }

      return filePath;
    }

    private static string CreateSettingsBaseName(int prodID)
    {
      // For example, prodID 7 gives "SBSSettings-7.xml".
      return "SBSSettings-" + prodID + ".xml";
    }

    private static string CheckForInstallCrumb(int prodID, string installerPrefix)
    {
      string installFile = string.Empty;
      try
      {
        RegistryKey localMachRegKey = Registry.LocalMachine.OpenSubKey(_sbKey);
        if (localMachRegKey != null)
        {
          installFile = GetInstallFile(localMachRegKey, installerPrefix);
          localMachRegKey.Close();
        }
      }
      catch { }

      // did we find it with LM?
      if (installFile.Length == 0)
      {
        try
        {
          RegistryKey currUserRegKey = Registry.CurrentUser.OpenSubKey(_sbKey);
          if (currUserRegKey != null)
          {
            installFile = GetInstallFile(currUserRegKey, installerPrefix);
            currUserRegKey.Close();
          }
        }
        catch { }
      }

      return installFile;
    }

    /// <summary>
    /// Deletes every InstallFile* value whose file name, up to the first '_', equals appName. This
    /// is the same match GetInstallFile uses.
    /// </summary>
    private static void DeleteInstallRegEntry(RegistryKey topKey, string appName)
    {
      RegistryKey ourInstallKey = topKey.OpenSubKey(_installInfoKey, true);
      if (ourInstallKey != null)
      {
        string[] values = ourInstallKey.GetValueNames();
        foreach (string value in values)
        {
          if (value.StartsWith(_installFileKey))
          {
            string originalPath = (string)ourInstallKey.GetValue(value);
            string filename = Path.GetFileName(originalPath);
            if (filename.StartsWith(appName))
            {
              // assume the value is a path.
              string[] parts = filename.Split(new char[] { '_' });
              if (parts.Length > 0 && parts[0] == appName)
              {
                // file should not be here, there should not be any more, we only put one there.
                ourInstallKey.DeleteValue(value, false);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Both hives are cleaned regardless of which one held the marker.
    /// </summary>
    private static void DeleteInstallCrumb(int prodID, string installerPrefix)
    {
      // see if it is in LM
      try
      {
        RegistryKey localMachRegKey = Registry.LocalMachine.OpenSubKey(_sbKey, true);
        if (localMachRegKey != null)
        {
          DeleteInstallRegEntry(localMachRegKey, installerPrefix);

          // if it no longer has any entries remove it.
          bool removeSBKey = (0 == localMachRegKey.GetValueNames().Length &&
                              0 == localMachRegKey.GetSubKeyNames().Length);
          localMachRegKey.Close();

          if (removeSBKey)
          {
            Registry.LocalMachine.DeleteSubKey(_sbKey, false);
          }
        }
      }
      catch { }

      // see if it is in CU
      try
      {
        RegistryKey currUserRegKey = Registry.CurrentUser.OpenSubKey(_sbKey, true);
        if (currUserRegKey != null)
        {
          DeleteInstallRegEntry(currUserRegKey, installerPrefix);

          // if it no longer has any entries remove it.
          bool removeSBKey = (0 == currUserRegKey.GetValueNames().Length &&
                              0 == currUserRegKey.GetSubKeyNames().Length);
          currUserRegKey.Close();

          if (removeSBKey)
          {
            Registry.CurrentUser.DeleteSubKey(_sbKey, false);
          }
        }
      }
      catch { }
    }

    /// <summary>
    /// Returns the Adtemplate attribute of the first ADTYPE-&lt;type&gt; element that has one.
    /// Returns empty on any failure or when none is found, which makes UpdateAdid do nothing.
    /// </summary>
    private static string GetPurchaseTemplate(int prodID, string adType)
    {
      // <ADTYPE-SB Adtemplate="[URL WITH {0} FOR THE AD ID]"></ADTYPE-SB>
      string purchaseTemplate = string.Empty;
      try
      {
        string settingsFolder = GetSettingsPathForRead(prodID);
        XmlDocument settings = new XmlDocument();
        settings.Load(settingsFolder);

        // generate the node name in the way that we are expecting.
        string checkNodeName = "ADTYPE-" + adType;
        XmlNodeList elements = settings.GetElementsByTagName(checkNodeName);
        foreach (XmlNode element in elements)
        {
          XmlAttributeCollection attrs = element.Attributes;

          XmlNode adTemp = attrs.GetNamedItem(_adTemplate);
          if (adTemp != null)
          {
            purchaseTemplate = adTemp.Value;
            break;
          }
        }
      }
      catch { }
      return purchaseTemplate;
    }

    /// <summary>
    /// Returns the full stored path. If several values match, the last one enumerated wins.
    /// </summary>
    private static string GetInstallFile(RegistryKey topKey, string appName)
    {
      string value = string.Empty;
      RegistryKey ourInstallKey = topKey.OpenSubKey(_installInfoKey);
      if (ourInstallKey != null)
      {
        string[] values = ourInstallKey.GetValueNames();
        foreach (string v in values)
        {
          if (v.StartsWith(_installFileKey))
          {
            string originalPath = (string)ourInstallKey.GetValue(v);
            string filename = Path.GetFileName(originalPath);
            if (filename.StartsWith(appName))
            {
              // assume the value is a path.
              string[] parts = filename.Split(new char[] {'_'});
              // An exact prefix is required: "Abc_x.exe" matches "Abc", but "Abcd_x.exe" does not,
              // even though it starts with "Abc".
              if (parts.Length > 0 && parts[0] == appName)
              {
                value = originalPath;
              }
            }
          }
        }
        ourInstallKey.Close();
      }
      return value;
    }


  }
}
