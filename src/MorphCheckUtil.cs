using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZalriDor.PluginInstaller
{
  /// <summary>
  /// Utility to find the default browser and launch it.
  /// </summary>
  public class MorphCheckUtil
  {
    /// <summary>
    /// Get the default browser to open web urls with.
    /// </summary>
    /// <returns>HTTP Assocation key value name (ex "chrome.exe")</returns>
    public static string GetDefaultBrowserPath()
    {
      // Returns the browser executable from the HTTP open command, checking ClassesRoot first and
      // then LocalMachine. Returns empty when no existing .exe is found. A missing key throws out
      // of this method; only the key is closed.
      string httpClientValue = string.Empty;
      RegistryKey key = null;
      try
      {
        // classes root
        key = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);

        // get default value
        httpClientValue = key.GetValue(null).ToString().ToLower().Replace("\"", "");
        if (-1 == httpClientValue.IndexOf(".exe"))
        {
          // local machine
          key.Close();
          key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\HTTP\shell\open\command", false);

          // get default value
          httpClientValue = key.GetValue(null).ToString().ToLower().Replace("\"", "");
        }

        if (httpClientValue.IndexOf(".exe") >= 0)
        {
          if (!httpClientValue.EndsWith("exe"))
          {
            // Cuts off the arguments after the last ".exe". For example, c:\b\browser.exe -url %1
            // becomes c:\b\browser.exe once the quotes are removed.
            httpClientValue = httpClientValue.Substring(0, httpClientValue.LastIndexOf(".exe") + 4);
          }

          // make sure file exists.
          if (!File.Exists(httpClientValue))
          {

            httpClientValue = string.Empty;
          }
        }
        else
        {
          httpClientValue = string.Empty;
        }
      }
      finally
      {
        if (key != null)
        {
          key.Close();
        }
      }
      return httpClientValue;
    }


    /// <summary>
    /// Launch a web browser with the url specified.
    /// </summary>
    /// <param name="url">URL to open</param>
    public static void LaunchBrowser(IWin32Window parent, string url)
    {
      // Every failure is swallowed, so a failed launch leaves the dialog open with no message.
      try
      {
        Process startBrowser = new Process();

        // default browser. 
        string defaultBrowserPath = GetDefaultBrowserPath();
        if (defaultBrowserPath.Length > 0)
        {
          startBrowser.StartInfo.FileName = GetDefaultBrowserPath();
          startBrowser.StartInfo.Arguments = url;
        }
        else
        {
          // With no browser path found, the URL itself is started through the shell, which opens
          // it with whatever handler is registered.
          startBrowser.StartInfo.FileName = url;
          startBrowser.StartInfo.Arguments = string.Empty;
        }
        startBrowser.StartInfo.UseShellExecute = true;
        startBrowser.StartInfo.RedirectStandardOutput = false;
        startBrowser.Start();
      }
      catch
      {
      }
    }
  }
}
