using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace ZalriDor.PluginInstaller.Example
{
    /// <summary>
    /// Example installer host: loads a library, hands each of its [RunInstaller(true)] installers
    /// the custom action's /name=value arguments, and calls Install, or Uninstall when /u is given.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // The Parameters are filled here, because Mono's InstallContext(string, string[])
            // keeps the leading '/' and lowercases the values.
            InstallContext context = new InstallContext();
            bool uninstall = false;
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i].Substring(1);
                int pos = arg.IndexOf('=');
                if (pos < 0)
                {
                    uninstall |= arg == "u";
                }
                else
                {
                    context.Parameters[arg.Substring(0, pos)] = arg.Substring(pos + 1);
                }
            }

            try
            {
                foreach (Type type in Assembly.LoadFrom(args[0]).GetExportedTypes())
                {
                    RunInstallerAttribute runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                    if (runInstaller != null && runInstaller.RunInstaller && typeof(Installer).IsAssignableFrom(type))
                    {
                        Installer installer = (Installer)Activator.CreateInstance(type);
                        installer.Context = context;
                        if (uninstall)
                        {
                            installer.Uninstall(null);
                        }
                        else
                        {
                            installer.Install(new Hashtable());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
