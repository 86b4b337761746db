/*
 * Default tuning values held as mutable public fields: durations in seconds, a byte total per
 * direction, and byte sizes bounded by the minimum and maximum.
 */
#region Imports
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
#endregion
namespace ExplorateurPlus
{
internal sealed class SustainedSpeedSettings
{
  public double WarmupSeconds = 2d;
  public double SampleSeconds = 8d;
  public double MinimumSeconds = 1d;
  public long BytesPerDirection = 1500000000L;
  public int InitialBytes = 65536;
  public int MinimumBytes = 16384;
  public int MaximumBytes = 67108864;
  public int MaximumDownloadBytes = 8388608;
}
}
