using ExplorateurPlus;
using Xunit;

public class DrivePerformanceTests
{
    // Media comes from WMI as a number that DriveHardware casts: 3 is a hard disk, 4 a solid-state drive.
    static DriveHardwareInfo Drive(string model, ushort media, uint rpm = 0u)
    {
        return new DriveHardwareInfo { Model = model, Media = (StorageMedia)media, SpindleRpm = rpm };
    }

    [Fact]
    public void RotationLineFollowsTheMediaAndWhoReportedTheSpeed()
    {
        Assert.Contains("Vitesse de rotation : non disponible", DrivePerformance.ToolTipDetails(Drive("Disque inconnu", 3)));
        var ssd = DrivePerformance.ToolTipDetails(Drive("Samsung SSD 970 EVO Plus 1TB", 4));
        Assert.DoesNotContain("Vitesse de rotation", ssd);
        Assert.Contains("lecture ", ssd);
        Assert.Contains(" · écriture ", ssd);
        // The manufacturer's table fills in only when Windows reported no speed.
        Assert.Contains("(constructeur)", DrivePerformance.ToolTipDetails(Drive("ST4000NE001", 3)));
        Assert.DoesNotContain("(constructeur)", DrivePerformance.ToolTipDetails(Drive("ST4000NE001", 3, 5400u)));
        Assert.Contains("IntelliPower", DrivePerformance.ToolTipDetails(Drive("WD20EARX-00AZ6B0", 3)));
        Assert.Equal("", DrivePerformance.ToolTipDetails(null));
    }
}
