/*
 * These xUnit tests run AssenblyInstaller and FindSubKey against a Mono registry kept in a new
 * temp folder. The static constructor sets that folder up and creates the AssemblyFoldersEx keys
 * before any test runs, so every test sees the same keys. Each test then checks the values the
 * installer wrote or removed, or the keys that FindSubKey returned.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace jSLCore.VSPackageRegistering.Tests
{
    public class AssenblyInstallerTests
    {
        private const string NetKey = @"SOFTWARE\Microsoft\.NETFramework\v4.0.30319\AssemblyFoldersEx";
        private const string Wow64NetKey = @"SOFTWARE\Wow6432Node\Microsoft\.NETFramework\v4.0.30319\AssemblyFoldersEx";
        private const string SilverlightKey = @"SOFTWARE\Microsoft\Microsoft SDKs\Silverlight\v5.0\AssemblyFoldersEx";
        private const string OtherVersionKey = @"SOFTWARE\Microsoft\.NETFramework\v2.0.50727\AssemblyFoldersEx";

        static AssenblyInstallerTests()
        {
            // Mono reads this once, at the first registry call; the tests never touch its own store.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
            foreach (var key in new[] { NetKey, Wow64NetKey, SilverlightKey, OtherVersionKey })
            {
                Registry.LocalMachine.CreateSubKey(key).Flush();
            }
            // This sibling of the registration is a control key: the uninstall test checks that it
            // survives.
            Registry.LocalMachine.CreateSubKey(NetKey + @"\OtherLibrary").Flush();
        }

        private static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        private static object Registration(string exFolder)
        {
            // Returns null when the folder has no jSLCore subkey, so a folder the installer
            // skipped reads as null.
            return Registry.LocalMachine.OpenSubKey(exFolder + @"\jSLCore")?.GetValue(string.Empty);
        }

        [Fact]
        public void InstallRegistersMatchingFoldersThenOpensTheExtensionAndWaits()
        {
            var target = NewFolder();
            var vsix = Path.Combine(target, "jSLCoreInstaller.vsix");
            // The "extension" is a shell script. It writes its .done marker only after a
            // one-second sleep.
            File.WriteAllText(vsix, "#!/bin/sh\nsleep 1\ntouch \"$0.done\"\n");
            // Process.Start can run the file directly only once it is executable.
            Process.Start("chmod", "+x " + vsix).WaitForExit();
            var installer = new AssenblyInstaller { Context = new InstallContext() };
            // A setup hands the folder with a trailing backslash; the registrations keep just one.
            installer.Context.Parameters["targetDir"] = target + @"\";

            installer.Install(new Hashtable());

            // The marker exists only if Install waited for the opened file to exit.
            Assert.True(File.Exists(vsix + ".done"));
            Assert.Equal(target + @"\.NET\", Registration(NetKey));
            Assert.Equal(target + @"\.NET\", Registration(Wow64NetKey));
            Assert.Equal(target + @"\SilverLight\", Registration(SilverlightKey));
            // The v2.0 folder does not match, so it gets no registration.
            Assert.Null(Registration(OtherVersionKey));
        }

        [Fact]
        public void UninstallRemovesRegistrationsAndLeavesOtherKeys()
        {
            AssenblyInstaller.Install(@"C:\App\");

            new AssenblyInstaller().Uninstall(null);
            // A second uninstall, with nothing left to remove, must not throw.
            new AssenblyInstaller().Uninstall(null);

            Assert.Empty(Registry.LocalMachine.OpenSubKey("SOFTWARE").FindSubKey("jSLCore"));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(NetKey + @"\OtherLibrary"));
        }

        [Fact]
        public void FindSubKeyFindsEveryDepthAnyCaseButNotBelowAMatch()
        {
            var root = Registry.LocalMachine.CreateSubKey("FindSubKeyTest");
            root.CreateSubKey(@"a\Target").Flush();
            root.CreateSubKey(@"b\c\TARGET").Flush();
            root.CreateSubKey(@"target\Target").Flush();

            var found = root.FindSubKey("Target").Select(k => k.Name.Substring(root.Name.Length + 1));

            // The expected names are lower case, as this store returns them. "target\Target" gives
            // only "target" because the search does not go below a match.
            Assert.Equal(new[] { @"a\target", @"b\c\target", "target" }, found.OrderBy(n => n));
        }
    }
}
