/*
 * Tests register packages for the current user, each as a key under the Packages registry path and
 * a folder under a random temp root, read them back through PackageManager, and pass them to the
 * non-public ReadAppxManifest of WindowsApps by reflection to check the apps it fills in. The
 * constructor notes the first missing key on that path before any test writes, and Dispose removes
 * either that whole branch or each registered key, then the temp root. xUnit builds a new instance
 * per test, so each test has its own root and list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using Xunit;

namespace MiraRio.Tests
{
    public class WindowsAppsTests : IDisposable
    {
        const string Packages = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\";
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Full names written by Register, so Dispose knows which keys to delete.
        /// </summary>
        readonly List<string> registered = new List<string>();
        // The first key on the Packages path that the current user lacks, if any: the tests make it and remove it whole.
        readonly string made;

        public WindowsAppsTests()
        {
            // For "Software\Classes\…" this opens "Software", then "Software\Classes", and so on;
            // the first one that returns null is kept in made, and later misses leave it
            // unchanged.
            string path = "";
            foreach (string name in Packages.TrimEnd('\\').Split('\\'))
            {
                path += name;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
                    if (key == null && made == null)
                        made = path;
                // The separator is appended after opening, so the path opened never ends in a
                // backslash.
                path += "\\";
            }
        }

        static string Manifest(string applications)
        {
            // The default, uap and m2 namespaces let the applications use VisualElements in each
            // of the three forms.
            return "<Package xmlns='http://schemas.microsoft.com/appx/manifest/foundation/windows10'"
                + " xmlns:uap='http://schemas.microsoft.com/appx/manifest/uap/windows10' xmlns:m2='http://schemas.microsoft.com/appx/2013/manifest'>"
                + "<Identity Name='Test.App'/><Applications>" + applications + "</Applications></Package>";
        }

        /// <summary>
        /// Registers a package for the current user, writes its manifest when one is given, and
        /// takes it back from PackageManager as GetInstalledWindowsApps does.
        /// </summary>
        Package Register(string fullName, string displayName, string manifest, bool rootFolder = true)
        {
            string folder = Path.Combine(root, fullName);
            Directory.CreateDirectory(folder);
            if (manifest != null)
                File.WriteAllText(Path.Combine(folder, "AppxManifest.xml"), manifest);
            registered.Add(fullName);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Packages + fullName))
            {
                key.SetValue("PackageID", fullName);
                key.SetValue("DisplayName", displayName);
                // With rootFolder false, PackageRootFolder is never set, so InstalledLocation.Path
                // reads back as null.
                if (rootFolder)
                    key.SetValue("PackageRootFolder", folder);
            }
            // Single throws if the key is missing or matched twice, so a failed write fails the
            // test here; FindPackagesForUser does not use its argument.
            return new PackageManager().FindPackagesForUser("").Single(package => package.Id.FullName == fullName);
        }

        static List<WindowsApp> Read(Package package)
        {
            object[] arguments = { package, new List<WindowsApp>() };
            typeof(WindowsApps).GetMethod("ReadAppxManifest", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new WindowsApps(), arguments);
            // The filled list is read back from the arguments array after Invoke.
            return (List<WindowsApp>) arguments[1];
        }

        public void Dispose()
        {
            foreach (string fullName in registered)
                Registry.CurrentUser.DeleteSubKeyTree(made ?? Packages + fullName, false);
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        [Fact]
        public void ListsEveryApplicationOfARegisteredPackage()
        {
            string folder = Path.Combine(root, "Test.App_1.0.0.0_x64__abc123");
            List<WindowsApp> apps = Read(Register("Test.App_1.0.0.0_x64__abc123", "Test App", Manifest(
                "<Application Id='App' Executable='app.exe'><uap:VisualElements DisplayName='Plain Name'/></Application>"
                + "<Application Id='Second'><uap:VisualElements DisplayName='ms-resource:AppName'/></Application>")));

            Assert.Equal(2, apps.Count);
            // Family name Test.App_abc123 takes the first and last underscore parts, the empty
            // resource part between the double underscore dropping out; ExecutablePath joins
            // app.exe onto the installed folder.
            Assert.Equal(new[] { "App", "Plain Name", "Test.App_abc123", folder, Path.Combine(folder, "app.exe") },
                new[] { apps[0].Id, apps[0].DisplayName, apps[0].FamilyName, apps[0].InstalledPath, apps[0].ExecutablePath });
            // The ms-resource display name gives way to the package's "Test App", and no
            // Executable attribute gives a null path.
            Assert.Equal(new[] { "Second", "Test App", "Test.App_abc123", folder, null },
                new[] { apps[1].Id, apps[1].DisplayName, apps[1].FamilyName, apps[1].InstalledPath, apps[1].ExecutablePath });
        }

        [Fact]
        public void SkipsUnreadablePackagesAndReadsEveryManifestForm()
        {
            // No root folder, no manifest file, or a manifest without the expected namespaces are
            // all expected to yield no apps.
            Assert.Empty(Read(Register("NoRoot_1.0.0.0_x64__abc123", "No Root", Manifest("<Application Id='App'><VisualElements DisplayName='Name'/></Application>"), false)));
            Assert.Empty(Read(Register("NoManifest_1.0.0.0_x64__abc123", "No Manifest", null)));
            Assert.Empty(Read(Register("NoIdentity_1.0.0.0_x64__abc123", "No Identity",
                "<Package><Applications><Application Id='App'><VisualElements DisplayName='Name'/></Application></Applications></Package>")));

            // The package display name is empty, so the ms-resource application is expected to
            // fall back to its executable name, tool.exe.
            List<WindowsApp> apps = Read(Register("Forms_1.0.0.0_x64__abc123", "", Manifest(
                "<Application Id='Old'><m2:VisualElements DisplayName='Old Name'/></Application>"
                + "<Application Id='Plain'><VisualElements DisplayName='Plain Name'/></Application>"
                + "<Application Id='Tool' Executable='tool.exe'><uap:VisualElements DisplayName='ms-resource:ToolName'/></Application>")));
            Assert.Equal(new[] { "Old Name", "Plain Name", "tool.exe" }, apps.Select(app => app.DisplayName));
        }

        [Fact]
        public void LaunchesAWellFormedIdAndRefusesAnEmptyOne()
        {
            Assert.True(new WindowsApps().LaunchWindowsApp("Test.App_abc123!App", "--new"));
            Assert.False(new WindowsApps().LaunchWindowsApp("", ""));
        }
    }
}
