using System;
using System.Collections;
using System.Configuration.Install;
using Microsoft.Win32;

namespace jSLCore.VSPackageRegistering.Example
{
    /// <summary>
    /// Does the setup host's part: hands the installer the target folder and runs Install, or
    /// Uninstall when given /u; then lists every registration found under HKLM\SOFTWARE.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var installer = new AssenblyInstaller { Context = new InstallContext() };
            if (args[0] == "/u")
            {
                installer.Uninstall(null);
            }
            else
            {
                installer.Context.Parameters["targetDir"] = args[0];
                installer.Install(new Hashtable());
            }
            foreach (var key in Registry.LocalMachine.OpenSubKey("SOFTWARE").FindSubKey("jSLCore"))
            {
                Console.WriteLine(key.Name + " = " + key.GetValue(string.Empty));
            }
        }
    }
}
