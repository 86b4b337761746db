/*
 * Value types for system monitoring: CPU usage computed from two cumulative time samples, sensor
 * readings formatted for the interface language, and descriptions of sensor provider failures.
 */
#region Imports
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
#endregion
namespace ExplorateurPlus
{
public struct CpuTimes { public ulong Idle, Kernel, User;
  public static double? Usage(CpuTimes before, CpuTimes after)
  {
    // A counter going backwards means the samples cannot be compared, so the result is null.
    if (after.Idle < before.Idle || after.Kernel < before.Kernel || after.User < before.User) return null;
    var total = (double)(after.Kernel - before.Kernel) + (double)(after.User - before.User);
    var idle = (double)(after.Idle - before.Idle);
    // Idle time is treated as part of kernel plus user: a kernel-plus-user delta of 1000 with 250
    // idle gives 75, and idle above the total is rejected.
    return total <= 0 || idle > total ? (double?)null : Math.Max(0d, Math.Min(100d, 100d * (1d - idle / total)));
  }
}
public sealed class HardwareReading
{
  public string Name, Kind, Target, Unit, Source;
  public double Value;
  public string Display
  {
    get { return Kind == "Temperature" && Unit == "°C" ? Temperature(Value) : Value.ToString("0.#", CultureInfo.CurrentCulture) + " " + Unit; }
  }
  public static string Temperature(double celsius)
  {
    // English shows Fahrenheit, so 25 °C becomes 77 °F.
    var value = L10n.Language == "en" ? celsius * 9d / 5d + 32d : celsius;
    return value.ToString("0.#", CultureInfo.CurrentCulture) + (L10n.Language == "en" ? " °F" : " °C");
  }
}
public sealed class HardwareIssue
{
  public string Provider;
  public HardwareIssueReason Reason;
  public string Description
  {
    get
    {
      // Two known provider ids get spaced display names; any other id is shown as it is.
      var sensorTool = Provider == "OpenHardwareMonitor" ? "Open Hardware Monitor" : Provider == "LibreHardwareMonitor" ? "Libre Hardware Monitor" : Provider;
      return sensorTool + " : " + L10n.T(Reason == HardwareIssueReason.InvalidClass ? "le fournisseur WMI refuse la lecture des capteurs." : Reason == HardwareIssueReason.AccessDenied ? "accès aux capteurs WMI refusé." : "lecture des capteurs WMI indisponible.");
    }
  }
}
}
