/*
 * Describes the Windows installation and the motherboard for display. The directory and version
 * come from the environment, the edition and build from WMI, the release name and update revision
 * from the registry, and the board from WMI. Each source is read in its own try block, so a
 * failure leaves only that part at its default. Read caches the result for five minutes under a
 * lock.
 */
#region Imports
using System;
using System.Globalization;
using System.IO;
using System.Management;
using Microsoft.Win32;
#endregion
namespace ExplorateurPlus
{
public sealed class SystemIdentityInfo
{
  public string WindowsDirectory = "";
  public string WindowsName = "Windows";
  public string WindowsVersion = "";
  public string WindowsRelease = "";
  public string WindowsBuild = "";
  public string Motherboard = "";
  public string WindowsRoot
  {
    // "C:\Windows" gives "C:\"; the result is empty when the directory is unknown.
    get { return string.IsNullOrEmpty(this.WindowsDirectory) ? "" : Path.GetPathRoot(this.WindowsDirectory); }
  }
  public string WindowsText
  {
    // The build wins over the version: name "Windows 11 Pro", release "23H2" and build
    // "22631.2861" give "Windows 11 Pro 23H2 (build 22631.2861)". Without a build, the raw version
    // follows instead.
    get { return this.WindowsName + (string.IsNullOrEmpty(this.WindowsRelease) ? "" : " " + this.WindowsRelease) + (string.IsNullOrEmpty(this.WindowsBuild) ? string.IsNullOrEmpty(this.WindowsVersion) ? "" : " " + this.WindowsVersion : " (build " + this.WindowsBuild + ")"); }
  }
  public string DisplayText
  {
    get { return L10n.T("Lecteur Windows : ") + this.WindowsRoot + " · " + this.WindowsText + (string.IsNullOrEmpty(this.Motherboard) ? "" : " · " + L10n.T("Carte mère : ") + this.Motherboard); }
  }
}
public static class SystemIdentity
{
  static readonly object gate = new object();
  static SystemIdentityInfo cached;
  static DateTime readAt;
  public static bool IsWindowsDrive(string drive, string windowsDirectory)
  {
    if (string.IsNullOrWhiteSpace(drive) || string.IsNullOrWhiteSpace(windowsDirectory)) return false;
    var windowsRoot = Path.GetPathRoot(windowsDirectory);
    // Trailing separators are trimmed on both sides so that "C:" and "C:\" match.
    return !string.IsNullOrEmpty(windowsRoot) && string.Equals(drive.TrimEnd('\\', '/'), windowsRoot.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
  }
  /// <summary>
  /// Rejects blank values and placeholder text that firmware often leaves in board fields.
  /// </summary>
  static bool Useful(string value) { return !string.IsNullOrWhiteSpace(value) && !value.Equals("To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase) && !value.Equals("Default string", StringComparison.OrdinalIgnoreCase) && !value.Equals("Not Applicable", StringComparison.OrdinalIgnoreCase) && !value.Equals("Unknown", StringComparison.OrdinalIgnoreCase); }
  /// <summary>
  /// Each WMI query gives up after two seconds and is read once, forward only.
  /// </summary>
  static ManagementObjectSearcher Query(string query) { return new ManagementObjectSearcher(@"root\CIMV2", query, new EnumerationOptions { Timeout = TimeSpan.FromSeconds(2), ReturnImmediately = false, Rewindable = false }); }
  public static SystemIdentityInfo Read()
  {
    lock (gate) {
      // Concurrent callers wait on the lock and share one read; every caller gets the same mutable
      // instance.
      if (cached != null && DateTime.UtcNow - readAt < TimeSpan.FromMinutes(5)) return cached;
      var result = new SystemIdentityInfo { WindowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows), WindowsVersion = Environment.OSVersion.Version.ToString() };
      if (string.IsNullOrEmpty(result.WindowsDirectory)) result.WindowsDirectory = Path.GetDirectoryName(Environment.SystemDirectory);
      try
      {
        using (var searcher = Query("SELECT Caption, Version, BuildNumber FROM Win32_OperatingSystem"))
        using (var results = searcher.Get())
          foreach (ManagementObject item in results)
          {
            using (item)
            {
              var caption = Convert.ToString(item["Caption"]).Trim();
              // A leading "Microsoft " (10 characters) is dropped, and the WMI version replaces
              // the one taken from Environment.
              if (Useful(caption)) result.WindowsName = caption.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase) ? caption.Substring(10) : caption;
              result.WindowsVersion = Convert.ToString(item["Version"]);
              result.WindowsBuild = Convert.ToString(item["BuildNumber"]);
              break;
            }
          }
      }
      catch (ManagementException) { }
      catch (UnauthorizedAccessException) { }
      catch (System.Runtime.InteropServices.COMException) { }
      try
      {
        using (var current = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
          if (current != null)
          {
            result.WindowsRelease = Convert.ToString(current.GetValue("DisplayVersion"));
            var update = current.GetValue("UBR");
            // The update revision is appended only when WMI gave a build; for example, "22631"
            // becomes "22631.2861".
            if (update != null && !string.IsNullOrEmpty(result.WindowsBuild)) result.WindowsBuild += "." + Convert.ToString(update, CultureInfo.InvariantCulture);
          }
      }
      catch (UnauthorizedAccessException) { }
      catch (System.Security.SecurityException) { }
      catch (IOException) { }
      try
      {
        using (var searcher = Query("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
        using (var results = searcher.Get())
          foreach (ManagementObject item in results)
          {
            using (item)
            {
              var manufacturer = Convert.ToString(item["Manufacturer"]).Trim();
              var product = Convert.ToString(item["Product"]).Trim();
              // Boards without a usable product are skipped, and the next instance is tried.
              if (!Useful(product)) continue;
              if (manufacturer.StartsWith("ASUSTeK", StringComparison.OrdinalIgnoreCase)) manufacturer = "ASUS";
              // The vendor is prefixed unless the product already starts with it, which avoids a
              // doubled name.
              result.Motherboard = Useful(manufacturer) && !product.StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase) ? manufacturer + " " + product : product;
              break;
            }
          }
      }
      catch (ManagementException) { }
      catch (UnauthorizedAccessException) { }
      catch (System.Runtime.InteropServices.COMException) { }
      // Partial results are cached too, so a failed query is not retried for five minutes.
      cached = result;
      readAt = DateTime.UtcNow;
      return result;
    }
  }
}
}
