/*
 * Path helpers for asset loading: the name an asset is addressed by, and the platform folder
 * holding the asset bundles.
 */
namespace RenPyParser.AssetManagement
{
    using System.IO;
    using UnityEngine;

    public static class PathHelpers
    {
        /// <summary>
        /// "Images/BG/Club.png" gives "images/bg/club": forward slashes, no extension, lower case.
        /// </summary>
        public static string SanitizePathToAddressableName(this string path)
        {
            path = path.Trim().Replace('\\', '/');
            string extension = Path.GetExtension(path);
            if (extension.Length > 0)
            {
                path = path.Substring(0, path.Length - extension.Length);
            }
            return path.ToLowerInvariant();
        }

        public static string GetPlatformForAssetBundles(RuntimePlatform platform)
        {
            switch (platform)
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    return "StandaloneWindows";
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    return "StandaloneOSX";
                case RuntimePlatform.LinuxPlayer:
                case RuntimePlatform.LinuxEditor:
                    return "StandaloneLinux64";
                default:
                    return platform.ToString();
            }
        }
    }
}
