/*
 * Checks how drive cards turn a connection and optional hardware information into a type label and
 * interface details. CpuHistory turns timed CPU readings into polyline segments for a chart
 * covering the last minute; bad times are dropped, bad readings become gaps, and old samples are
 * forgotten. SystemTelemetry.Configure keeps the sampling interval within one to fifteen seconds.
 */
using System.Linq;
using ExplorateurPlus;
using Xunit;

public class SystemMonitorTests
{
    /// <summary>
    /// A null bus leaves Hardware null, as for a drive with no hardware information.
    /// </summary>
    static DriveCardInfo Card(DriveConnection connection, StorageBus? bus, StorageMedia media = StorageMedia.Unspecified, string link = null)
    {
        return new DriveCardInfo { Connection = connection, Hardware = bus == null ? null : new DriveHardwareInfo { Bus = bus.Value, Media = media, PcieLink = link } };
    }

    [Fact]
    public void AnInternalNvmeDriveCardNamesItsConnectionBusAndLink()
    {
        var card = Card(DriveConnection.Internal, StorageBus.Nvme, StorageMedia.Ssd, "PCIe 4.0 x4");
        // The type joins the connection with the bus, and the details join the bus with the PCIe
        // link.
        Assert.Equal(card.ConnectionLabel + " · NVMe", card.CardTypeLabel);
        Assert.Equal("NVMe · PCIe 4.0 x4", card.InterfaceDetails);
    }

    [Fact]
    public void CardTypeShowsEachOfConnectionAndInterfaceOnceAndTheMediaBehindRaid()
    {
        var usb = Card(DriveConnection.Usb, StorageBus.Usb);
        // A USB connection on a USB bus shows "USB" once rather than twice.
        Assert.Equal("USB", usb.CardTypeLabel);
        Assert.Equal("USB (Universal Serial Bus)", usb.InterfaceDetails);
        var raid = Card(DriveConnection.Internal, StorageBus.Raid, StorageMedia.Ssd);
        // Behind RAID the type shows the media (SSD) instead of the bus; when the media is
        // unknown, only the connection is left.
        Assert.Equal(raid.ConnectionLabel + " · SSD", raid.CardTypeLabel);
        Assert.StartsWith("RAID · ", raid.InterfaceDetails);
        var unknownRaidMedia = Card(DriveConnection.Internal, StorageBus.Raid);
        Assert.Equal(unknownRaidMedia.ConnectionLabel, unknownRaidMedia.CardTypeLabel);
        // An unknown connection is left out, so only the bus name remains.
        Assert.Equal("SATA", Card(DriveConnection.Unknown, StorageBus.Sata).CardTypeLabel);
        var network = Card(DriveConnection.Network, null);
        Assert.Equal(network.ConnectionLabel, network.CardTypeLabel);
        // With no hardware information the details fall back to the localized "not available"
        // text.
        Assert.Equal(L10n.T("Non disponible"), network.InterfaceDetails);
    }

    [Fact]
    public void CpuHistoryDrawsTheLastMinuteWithTheLatestSampleAtTheRightEdge()
    {
        var history = new CpuHistory(); int changes = 0;
        history.Changed += () => changes++;
        // Add takes seconds, then usage in percent, and each accepted sample raises Changed once.
        history.Add(70, 25); history.Add(100, 50);
        Assert.Equal(2, changes);
        var segment = Assert.Single(history.Segments(300, 120));
        // The window is 60 s ending at the latest sample, t=100. x = (t − 40) / 60 × 300, so t=70
        // gives 150 and t=100 gives 300. y = 120 − usage % × 120, so 25 gives 90 and 50 gives 60.
        Assert.Equal(new[] { new System.Windows.Point(150, 90), new System.Windows.Point(300, 60) }, segment);
    }

    [Fact]
    public void CpuHistoryDropsBadTimesKeepsBadReadingsAsGapsAndForgetsWhatLeftTheMinute()
    {
        var history = new CpuHistory(); int changes = 0;
        history.Changed += () => changes++;
        history.Add(10, 20);
        // A repeated time, an earlier time, a NaN time and a negative time are all dropped without
        // raising Changed.
        history.Add(10, 30); history.Add(5, 30); history.Add(double.NaN, 30); history.Add(-1, 30);
        Assert.Equal(1, changes);
        // The usage 140 is outside 0–100 and is kept as a null gap rather than dropped.
        history.Add(20, 140); history.Add(25, 40); history.Add(60, 45); history.Add(61, 50);
        Assert.Equal(new double?[] { 20, null, 40, 45, 50 }, history.Samples.Select(s => s.Usage));
        // A reading that failed and a silence of more than 30 s both break the curve.
        Assert.Equal(new[] { 1, 1, 2 }, history.Segments(60, 100).Select(s => s.Length));
        // A zero-width chart yields no segments.
        Assert.Empty(history.Segments(0, 100));
        // The sample just before the window stays, so the curve still starts at the left edge.
        history.Add(90, 10);
        Assert.Equal(new double[] { 25, 60, 61, 90 }, history.Samples.Select(s => s.Seconds));
    }

    [Fact]
    public void SamplingKeepsTheHelpsOneToFifteenSeconds()
    {
        // An empty callback and null are enough to test the interval clamp.
        var telemetry = new SystemTelemetry(delegate { }, null);
        // 60 is clamped down to 15, but 0 falls back to DefaultInterval rather than to the
        // minimum.
        telemetry.Configure(new Preferences { SystemSamplingSeconds = 60 });
        Assert.Equal(15, telemetry.IntervalSeconds);
        telemetry.Configure(new Preferences { SystemSamplingSeconds = 0 });
        Assert.Equal(SystemTelemetry.DefaultInterval, telemetry.IntervalSeconds);
    }
}
