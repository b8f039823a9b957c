// Stand-in for Windows' package manager and the packages it finds; only the called members.
// The installed packages are the folders under <local application data>/Packages, each named by its
// package family name, as Windows keeps one for each installed package. Launching an app prints it.
using System;
using System.Collections.Generic;
using System.IO;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Foundation;

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        /// <summary>
        /// The user security id is ignored here, and a package counts as installed only when its
        /// folder exists, whereas Windows looks up the packages registered for that user.
        /// </summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", packageFamilyName);
            return Directory.Exists(folder) ? new[] { new Package(packageFamilyName) } : new Package[0];
        }
    }
}

namespace Windows.ApplicationModel
{
    public class Package
    {
        internal Package(string familyName)
        {
            Id = new PackageId(familyName);
        }

        public PackageId Id { get; }

        public IReadOnlyList<AppListEntry> GetAppListEntries()
        {
            return new[] { new AppListEntry(this) };
        }
    }

    public class PackageId
    {
        internal PackageId(string familyName)
        {
            FamilyName = familyName;
        }

        public string FamilyName { get; }
    }
}

namespace Windows.ApplicationModel.Core
{
    public class AppListEntry
    {
        private readonly Package _package;

        internal AppListEntry(Package package)
        {
            _package = package;
        }

        public IAsyncOperation<bool> LaunchAsync()
        {
            Console.WriteLine($"Launched {_package.Id.FamilyName}");
            return new CompletedOperation<bool>(true);
        }
    }
}
