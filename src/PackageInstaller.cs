/*
 * Lists the Windows applications from the registry uninstall entries and tells whether given paths
 * lie in one of their install folders or in this program's own folder. Installed reads all four
 * uninstall keys on every call, so Owner, BelongsToInstalledPackage and RequestWindowsUninstall
 * each read the registry again. RequestWindowsUninstall starts one uninstaller per distinct
 * install folder, or opens the Windows apps settings page when an entry has no uninstall command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace ExplorateurPlus
{
    /// <summary>
    /// The applications installed on Windows, as their uninstall entries describe them: files in
    /// their install folder are removed by their own uninstaller, not sent to the recycle bin.
    /// </summary>
    internal static class PackageInstaller
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Location is trimmed of spaces and quotes; Uninstall is the raw registry command and may
        /// be null.
        /// </summary>
        internal sealed class Package { internal string Name, Location, Uninstall; }

        /// <summary>Whether one of the paths lies in an installed application's folder.</summary>
        internal static bool BelongsToInstalledPackage(string[] paths)
        {
            return paths.Any(path => Owner(path) != null);
        }

        /// <summary>Whether the path lies in this program's own folder.</summary>
        internal static bool IsInAppFolder(string path)
        {
            return Inside(path, AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// Starts the uninstaller of each application that owns one of the paths; without one, opens
        /// the applications page of the Windows settings.
        /// </summary>
        internal static void RequestWindowsUninstall(Window owner, string[] paths)
        {
            // Grouping by folder, ignoring case, starts each uninstaller only once when several
            // paths lie in the same folder; the first entry found wins.
            foreach (Package package in paths.Select(Owner).Where(p => p != null).GroupBy(p => p.Location, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
            {
                try
                {
                    // /d stops cmd from running its AutoRun commands, and the quoted uninstall
                    // string runs as one command line, with its own arguments.
                    if (string.IsNullOrWhiteSpace(package.Uninstall)) Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true });
                    else Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/d /c \"" + package.Uninstall + "\"") { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
                {
                    // A failed start is reported for each package, and the loop goes on with the
                    // next one.
                    MessageBox.Show(owner, L10n.F(L10n.T("Le désinstalleur de {0} n’a pas pu démarrer : {1}"), package.Name, ex.Message), "Browser++", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>The installed application whose folder holds path, or null.</summary>
        internal static Package Owner(string path)
        {
            return Installed().FirstOrDefault(package => Inside(path, package.Location));
        }

        internal static IEnumerable<Package> Installed()
        {
            var packages = new List<Package>();
            // Both hives and both registry views are read, so per-user and 32-bit applications are
            // found as well.
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                foreach (string key in new[] { UninstallKey, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                {
                    try
                    {
                        using (RegistryKey root = hive.OpenSubKey(key))
                        {
                            if (root == null) continue;
                            foreach (string name in root.GetSubKeyNames())
                                using (RegistryKey entry = root.OpenSubKey(name))
                                {
                                    string location = entry == null ? null : entry.GetValue("InstallLocation") as string;
                                    // A location of three characters or fewer after trimming, such
                                    // as a drive root like C:\, is skipped, so no package ever
                                    // claims a whole drive.
                                    if (string.IsNullOrWhiteSpace(location) || location.Trim().Trim('"').Length <= 3) continue;
                                    // When DisplayName is missing, the entry's key name is used as
                                    // the name.
                                    packages.Add(new Package { Name = entry.GetValue("DisplayName") as string ?? name, Location = location.Trim().Trim('"'), Uninstall = entry.GetValue("UninstallString") as string });
                                }
                        }
                    }
                    catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException || ex is IOException) { }
                }
            return packages;
        }

        private static bool Inside(string path, string folder)
        {
            try
            {
                string full = Path.GetFullPath(path).TrimEnd('\\', '/'), root = Path.GetFullPath(folder).TrimEnd('\\', '/');
                // Both paths lose their trailing separators and the folder gets one added back, so
                // C:\App matches C:\App and C:\App\x but not C:\Apps; a malformed path gives
                // false.
                return full.Equals(root, StringComparison.OrdinalIgnoreCase) || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { return false; }
        }
    }
}
