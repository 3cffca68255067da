// Stand-in for the Windows Runtime package API (Windows.Management.Deployment, Windows.ApplicationModel,
// Windows.Storage), which only Windows has. It lists the packages registered for the current user under
// the AppModel repository key of HKEY_CURRENT_USER, one package a subkey.
using System.Collections.Generic;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.Storage;

namespace Windows.Storage
{
    public class StorageFolder
    {
        public string Path { get; internal set; }
    }
}

namespace Windows.ApplicationModel
{
    public class PackageId
    {
        public string FullName { get; internal set; }

        /// <summary>
        /// Name_Version_Arch_ResourceId_PublisherId gives Name_PublisherId.
        /// </summary>
        public string FamilyName
        {
            get
            {
                string[] parts = FullName.Split('_');
                return parts[0] + "_" + parts[parts.Length - 1];
            }
        }
    }

    public class Package
    {
        public PackageId Id { get; internal set; }
        public StorageFolder InstalledLocation { get; internal set; }
        public string DisplayName { get; internal set; }
    }
}

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        /// <summary>
        /// Only the current user's registry hive is at hand, so the packages listed are always that user's.
        /// </summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            List<Package> packages = new List<Package>();
            using (RegistryKey root = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages"))
            {
                foreach (string name in root == null ? new string[0] : root.GetSubKeyNames())
                {
                    using (RegistryKey key = root.OpenSubKey(name))
                    {
                        // Key names may come back lowercased; PackageID keeps the full name as registered.
                        packages.Add(new Package
                        {
                            Id = new PackageId { FullName = (string) key.GetValue("PackageID", name) },
                            InstalledLocation = new StorageFolder { Path = (string) key.GetValue("PackageRootFolder") },
                            DisplayName = (string) key.GetValue("DisplayName")
                        });
                    }
                }
            }
            return packages;
        }
    }
}
