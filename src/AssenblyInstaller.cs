/*
 * Registers the jSLCore install folder as an assembly folder for .NET Framework 4.0 and
 * Silverlight 5 by adding a "jSLCore" subkey under each matching AssemblyFoldersEx registry key,
 * and removes those subkeys again on uninstall. Install and Uninstall each run a recursive search
 * of HKLM\SOFTWARE through FindSubKey, then check each found key's full path to choose the folder
 * kind. Install writes the registry entries first and then runs the VSIX and waits for it to
 * finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace jSLCore.VSPackageRegistering
{
    [RunInstaller(true)]
    public class AssenblyInstaller : Installer
    {
        private const string JslcoreName = "jSLCore";

        private IContainer components;

        public AssenblyInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Removes the registry entries before the base uninstall runs.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            Uninstall();
            base.Uninstall(savedState);
        }

        /// <summary>
        /// Each key returned by FindSubKey is a separate writable handle, so every one is disposed
        /// inside the loop, and SOFTWARE can be closed before the loop starts.
        /// </summary>
        public static void Uninstall()
        {
            var hklm = Registry.LocalMachine.OpenSubKey("SOFTWARE");
            var subFolders = hklm.FindSubKey("AssemblyFoldersEx");
            hklm.Dispose();
            foreach (var exFolder in subFolders)
            {
                var name = exFolder.Name.ToUpper();
                // Name is the key's full registry path, so the version and framework tests below
                // look for substrings anywhere in that path.
                if (IsNetFrameworkFolder(name) || IsSilverLightFolder(name))
                {
                    // The subkey is opened here only to see whether it exists, and it is closed
                    // before DeleteSubKeyTree so no open handle remains on it.
                    var subKey = exFolder.OpenSubKey(JslcoreName, true);
                    if(subKey != null)
                    {
                        subKey.Dispose();
                        exFolder.DeleteSubKeyTree(JslcoreName);
                    }
                }
                exFolder.Dispose();
            }
        }

        public override void Install(IDictionary stateSaver)
        {
            var path = Context.Parameters["targetDir"];
            // The path is made to end in exactly one backslash, so "C:\App" and "C:\App\\" both
            // become "C:\App\" before the subfolder names are appended.
            var dir = path.TrimEnd('\\') + '\\';
            Install(dir);
            InstallVSIX(dir);
            base.Install(stateSaver);
        }

        private void InstallVSIX(string path)
        {
            var vsixPath = Path.Combine(path, "jSLCoreInstaller.vsix");
            // Opens the .vsix through its shell file association and blocks until that process
            // exits.
            var process = Process.Start(vsixPath);
            process.WaitForExit();
        }

        public static void Install(string path)
        {
            var hklm = Registry.LocalMachine.OpenSubKey("SOFTWARE");
            var subFolders = hklm.FindSubKey("AssemblyFoldersEx");
            hklm.Dispose();
            foreach (var exFolder in subFolders)
            {
                var name = exFolder.Name.ToUpper();
                if (IsNetFrameworkFolder(name))
                {
                    // The .NET check runs first, so a key that matches both tests is treated as
                    // .NET only.
                    SetValue(path + ".NET\\", exFolder);
                }
                else if (IsSilverLightFolder(name))
                {
                    SetValue(path + "SilverLight\\", exFolder);
                }
                exFolder.Dispose();
            }
        }

        private static void SetValue(string path, RegistryKey exFolder)
        {
            var subKey = exFolder.CreateSubKey(JslcoreName, RegistryKeyPermissionCheck.ReadWriteSubTree);
            // Stores the folder as the subkey's unnamed default value, replacing any earlier
            // value.
            subKey.SetValue(string.Empty, path, RegistryValueKind.String);
            subKey.Flush();
            subKey.Dispose();
        }

        private static bool IsSilverLightFolder(string name)
        {
            return name.Contains("v5.0".ToUpper()) && name.Contains("Silverlight".ToUpper());
        }

        private static bool IsNetFrameworkFolder(string name)
        {
            return name.Contains("v4.0".ToUpper()) && name.Contains(".NETFramework".ToUpper()) && name.Contains("microsoft".ToUpper());
        }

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
    }

}
