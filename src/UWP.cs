/*
 * Looks up packages installed for the current user by package family name, either to report
 * whether one exists or to launch it.
 */
using MIRIVO.Bg.CommonLib;
using MIRIVO.Cross.CommonHelper.UWP;
using MIRIVO.Cross.Logging;
using System.Linq;
using Windows.Management.Deployment;

namespace MIRIVO.Cross.CommonHelper.UWP
{
    public class UWPSettings
    {
        public string PackageFamilyName { get; set; }
    }
}

namespace MIRIVO.Bg.CommonHelper.UWP
{
    public static class UWPHelper
    {
        public static bool CheckUWPExist(string packageFamilyName)
        {
            // An empty user security id asks for the current user's packages, and Any reduces the
            // result to yes or no.
            return new PackageManager().FindPackagesForUser(string.Empty, packageFamilyName).Any();
        }

        public static void LaunchUWP(UWPSettings uwpSettings)
        {
            var package = new PackageManager().FindPackagesForUser(string.Empty, uwpSettings.PackageFamilyName).FirstOrDefault();
            if (package == null)
            {
                BgLoggingHelper.Log($"UWPHelper.LaunchUWP: {uwpSettings.PackageFamilyName} is not installed", LoggingLevel.Error);
                return;
            }
            // First throws if the package has no app entries. The launch is not awaited, so its
            // own outcome never reaches the caller.
            _ = package.GetAppListEntries().First().LaunchAsync();
        }
    }
}
