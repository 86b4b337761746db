/*
 * Builds a panel of clickable cards, one per drive, each showing its name, used space, connection
 * type and free space. ReadDrives lists the system drives, attaches hardware details looked up by
 * drive name and the Windows identity, and fills one DriveCardInfo per drive; DriveCardInfo then
 * derives the badge, icon and tooltip text from its connection and hardware fields. Refresh runs
 * that read on a background task and builds the buttons afterwards. A shared version counter,
 * bumped by each Refresh and by hiding the panel, lets a slow read notice it is stale and drop its
 * results.
 */
using System; using System.IO; using System.Collections.Generic; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Media;
namespace ExplorateurPlus {
public sealed class DriveCardInfo {
public string Path;
public string Label;
public string Detail;
/// <summary>
/// Kept between 0 and 100 by ReadDrives; stays 0 when the drive is not ready or reports a total
/// size of zero.
/// </summary>
public double UsedPercent;
/// <summary>
/// Null with FreeBytes when the drive was not ready or reading it threw.
/// </summary>
internal long? Capacity;
internal long? FreeBytes;
internal string FileSystem;
/// <summary>
/// False disables the drive's button, so it cannot be opened.
/// </summary>
public bool Ready;
public bool IsWindowsDrive;
/// <summary>
/// Set only on the drive that holds the Windows directory.
/// </summary>
public SystemIdentityInfo System;
/// <summary>
/// Null when the hardware table has no entry for this drive name.
/// </summary>
public DriveHardwareInfo Hardware;
internal DriveConnection Connection;
internal string ConnectionLabel { get { switch (Connection) { case DriveConnection.Internal: return L10n.T("Interne"); case DriveConnection.Usb: return "USB"; case DriveConnection.Optical: return "DVD"; case DriveConnection.Network: return L10n.T("Réseau"); default: return L10n.T("Type inconnu"); } } }
// Nom concis dans la carte, forme complète dans l'info-bulle grâce au reste de
// l'identification matérielle (interface, lien PCIe, vitesse, marque et modèle).
internal string InterfaceLabel { get {
	// An empty string means no interface is known; CardTypeLabel and InterfaceDetails both test
	// for it.
	if (Hardware == null) return "";
	switch (Hardware.Bus) {
		case StorageBus.Sata: return "SATA";
		case StorageBus.Sas: return "SAS";
		case StorageBus.Fibre: return "Fibre Channel";
		case StorageBus.Nvme: return "NVMe"; case StorageBus.NvmeOverFabrics: return "NVMe-oF";
		case StorageBus.Raid: return "RAID"; case StorageBus.Usb: return "USB";
		case StorageBus.Ata: return "ATA"; case StorageBus.Atapi: return "ATAPI"; case StorageBus.Scsi: return "SCSI"; case StorageBus.IScsi: return "iSCSI";
		case StorageBus.FireWire: return "IEEE 1394"; case StorageBus.Ssa: return "SSA"; case StorageBus.Sd: return "SD"; case StorageBus.Mmc: return "MMC";
		case StorageBus.Virtual: case StorageBus.FileBackedVirtual: return BackupUi.T("Virtuel", "Virtual");
		case StorageBus.Spaces: return BackupUi.T("Espaces de stockage", "Storage Spaces"); case StorageBus.Scm: return "SCM"; case StorageBus.Ufs: return "UFS";
		default: return "";
	}
} }
/// <summary>
/// Reads Hardware without a null check, so callers only use it once they have seen a non-null
/// Hardware on a RAID bus; expanded gives the long tooltip wording.
/// </summary>
private string RaidMediaLabel(bool expanded) {
	switch (Hardware.Media) {
		case StorageMedia.Ssd: return expanded ? BackupUi.T("SSD (Solid State Drive, stockage à mémoire flash)", "SSD (Solid State Drive)") : "SSD";
		case StorageMedia.Hdd: return expanded ? BackupUi.T("HDD (Hard Disk Drive, disque dur mécanique)", "HDD (Hard Disk Drive)") : "HDD";
		default: return expanded ? L10n.T("Non disponible") : "";
	}
}
internal string CardTypeLabel { get {
	// On RAID the controller hides the real interface, so the badge shows the media type instead.
	var iface = Hardware != null && Hardware.Bus == StorageBus.Raid ? RaidMediaLabel(false) : InterfaceLabel;
	// Avoids a repeated badge: a USB connection on a USB bus gives "USB" rather than "USB · USB".
	if (iface.Length == 0 || iface == ConnectionLabel) return ConnectionLabel;
	// Example: an internal NVMe drive gives the internal label plus " · NVMe"; with a default
	// connection only the interface is shown.
	return Connection != default(DriveConnection) ? ConnectionLabel + " · " + iface : iface;
} }
internal string InterfaceDetails { get {
	// InterfaceLabel is empty whenever Hardware is null, so this early return makes the Hardware
	// reads below safe to reach.
	var iface = InterfaceLabel; if (iface.Length == 0) return L10n.T("Non disponible");
	// NVMe adds the PCIe link text when one was found, for example "NVMe · " followed by that
	// link.
	switch (Hardware.Bus) { case StorageBus.Nvme: return string.IsNullOrEmpty(Hardware.PcieLink) ? iface : iface + " · " + Hardware.PcieLink;
		case StorageBus.Raid: return iface + " · " + BackupUi.T("Interface physique masquée par le contrôleur", "Physical interface hidden by the controller");
		case StorageBus.Sata: return "SATA (Serial ATA)"; case StorageBus.Sas: return "SAS (Serial Attached SCSI)"; case StorageBus.Usb: return "USB (Universal Serial Bus)";
		default: return iface; }
} }
internal FrameworkElement CreateIcon(Brush ink) {
	// The Windows drive always gets its own icon, whatever its connection.
	if (IsWindowsDrive) return new WindowsDriveIcon();
	var kind = Connection == DriveConnection.Usb ? "usbDrive" : Connection == DriveConnection.Optical ? "opticalDrive" : Connection == DriveConnection.Network ? "networkDrive" : "diskDrive";
	var icon = CommandIcons.Create(kind, ink); icon.Width = 22; icon.Height = 22;
	// The 31-pixel box matches the 31-pixel left margin of the bar and meta row, so they line up
	// under the label; it ignores hits so clicks reach the button.
	return new Border { Width=31, Height=31, Child=icon, IsHitTestVisible=false };
}
/// <summary>
/// Each missing hardware field gets its own fallback text; the RAID media line appears only for
/// RAID buses.
/// </summary>
public string ToolTipText { get { return Label + "\n" + ConnectionLabel + " · " + Detail + (Hardware!=null && Hardware.Bus==StorageBus.Raid ? "\n" + BackupUi.T("Support : ", "Media: ") + RaidMediaLabel(true) : "") + "\n" + BackupUi.T("Interface : ", "Interface: ") + InterfaceDetails + DrivePerformance.ToolTipDetails(Hardware) + (L10n.T("\nMarque : ")) + (Hardware==null || string.IsNullOrWhiteSpace(Hardware.Manufacturer) ? L10n.T("Non fournie par Windows") : Hardware.Manufacturer) + (L10n.T("\nModèle : ")) + (Hardware==null || string.IsNullOrWhiteSpace(Hardware.Model) ? L10n.T("Non disponible") : Hardware.Model) + (L10n.T("\nN° de série matériel : ")) + (Hardware==null || string.IsNullOrWhiteSpace(Hardware.Serial) ? L10n.T("Non accessible") : Hardware.Serial); } }
}
public sealed class DriveCards : Border {
readonly WrapPanel cards = new WrapPanel();
readonly TextBlock systemDetails = new TextBlock { FontSize=11, TextWrapping=TextWrapping.Wrap, Margin=new Thickness(3,0,0,6), Visibility=Visibility.Collapsed };
readonly RecycleBinCard recycleBin = new RecycleBinCard();
readonly Action<string> navigate;
/// <summary>
/// Each refresh keeps its own copy and compares it after the await; a mismatch means a newer
/// refresh or a hide happened.
/// </summary>
int version;
public DriveCards(Action<string> open) {
	navigate=open;
	CornerRadius=new CornerRadius(9); BorderThickness=new Thickness(1); BorderBrush=Ui.Brush("#DFE6EE"); Background=Ui.Brush("#FFFFFF"); Padding=new Thickness(10,6,10,7); Margin=new Thickness(0,0,0,12);
	var panel = new DockPanel();
	var title=Ui.Text(L10n.T("Périphériques et lecteurs"),12,"#64748B"); title.Margin=new Thickness(3,0,0,5); DockPanel.SetDock(title,Dock.Top); panel.Children.Add(title);
	systemDetails.Foreground=Ui.Brush("#64748B"); DockPanel.SetDock(systemDetails,Dock.Top); panel.Children.Add(systemDetails);
	// Capped at 152 pixels high; further rows scroll vertically, and horizontal scrolling is off
	// so the wrap panel wraps.
	panel.Children.Add(new ScrollViewer { Content=cards, MaxHeight=152, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled });
	Child=panel;
}
public static List<DriveCardInfo> ReadDrives() { return ReadDrives(DriveHardware.Read()); }
internal static List<DriveCardInfo> ReadDrives(Dictionary<string, DriveHardwareInfo> hardware) {
	var result = new List<DriveCardInfo>();
	// Read once per call and shared by every drive in the loop.
	var system=SystemIdentity.Read();
	foreach (var drive in DriveInfo.GetDrives()) {
		var card = new DriveCardInfo { Path=drive.Name, Label=drive.Name, Detail=L10n.T("Support non disponible") };
		card.IsWindowsDrive = SystemIdentity.IsWindowsDrive(drive.Name, system.WindowsDirectory);
		if (card.IsWindowsDrive) card.System=system;
		// Hardware keys carry no trailing backslash, so "C:\" is looked up as "C:".
		DriveHardwareInfo specific; if (hardware.TryGetValue(drive.Name.TrimEnd('\\'), out specific)) card.Hardware=specific;
		try {
			// The drive type wins for optical and network drives; otherwise the hardware's
			// connection is used, and an unmatched drive keeps the default.
			var type=drive.DriveType; if (type==DriveType.CDRom) card.Connection=DriveConnection.Optical; else if (type==DriveType.Network) card.Connection=DriveConnection.Network; else if (specific != null) card.Connection=specific.Connection;
			card.Ready=drive.IsReady;
			// Example: volume "Data" on "D:\" becomes "Data (D:)", and a blank label falls back to
			// the drive type name. With total 500 and free 125, used is 100×375/500 = 75.
			if (card.Ready) { card.Label=(string.IsNullOrWhiteSpace(drive.VolumeLabel)?drive.DriveType.ToString():drive.VolumeLabel)+" ("+drive.Name.TrimEnd('\\')+")"; card.FileSystem=drive.DriveFormat; long total=drive.TotalSize, free=drive.AvailableFreeSpace; card.Capacity=total; card.FreeBytes=free; card.Detail=FreeSpaceLabel(total,free); card.UsedPercent=total==0?0:Math.Max(0,Math.Min(100,100.0*(total-free)/total)); }
		} catch(IOException) {} catch(UnauthorizedAccessException) {}
		// A drive that threw is still listed, with whatever fields were set before the failure.
		result.Add(card);
	}
	return result;
}
public static string FreeSpaceLabel(long total, long free) {
	// Example: total 1000 and free 257 give 25.7 with the "0.#" format; a total of zero or less
	// gives the unavailable text.
	return total > 0 ? Math.Max(0, Math.Min(100, free * 100.0 / total)).ToString("0.#")+ (L10n.T(" % d’espace libre")) : L10n.T("Capacité indisponible");
}
/// <summary>
/// Hiding bumps the version so a read still in progress throws its results away.
/// </summary>
public void ShowDrives(bool visible) { Visibility = visible ? Visibility.Visible : Visibility.Collapsed; if (visible) Refresh(); else { version++; recycleBin.Stop(); } }
public async void Refresh() {
	// A waiting text replaces the old cards until the read ends.
	int current=++version; cards.Children.Clear(); cards.Children.Add(Ui.Text(L10n.T("Lecture des lecteurs…"),12,"#64748B")); systemDetails.Visibility=Visibility.Collapsed;
	List<DriveCardInfo> drives;
	// The error is shown only if no newer refresh or hide came along meanwhile.
	try{drives=await System.Threading.Tasks.Task.Run(()=>ReadDrives());}catch(Exception ex){if(current==version){cards.Children.Clear();cards.Children.Add(Ui.Text(L10n.T("Lecteurs indisponibles : ")+ex.Message,12,"#64748B"));}return;}
	// The system line comes from the first Windows drive. Each card's bar turns red above 90%
	// used, its button opens the drive path and is disabled when the drive is not ready, and its
	// accessible name joins label, type and detail. The recycle bin card is always added last and
	// then started.
	if(current!=version)return;cards.Children.Clear();var current2=drives.FirstOrDefault(d=>d.IsWindowsDrive&&d.System!=null);systemDetails.Text=current2==null?"":current2.System.DisplayText;systemDetails.Visibility=current2==null?Visibility.Collapsed:Visibility.Visible;foreach(var drive in drives){var path=drive.Path;var panel=new StackPanel{Width=220};var top=new DockPanel();var accent=Ui.Brush(drive.Connection==DriveConnection.Usb?"#226AB2":"#64748B");top.Children.Add(drive.CreateIcon(accent));top.Children.Add(new TextBlock{Text=drive.Label,TextTrimming=TextTrimming.CharacterEllipsis,FontSize=12,VerticalAlignment=VerticalAlignment.Center});panel.Children.Add(top);panel.Children.Add(new ProgressBar{Height=6,Value=drive.UsedPercent,Maximum=100,Background=Ui.Brush("#E9EFF3"),Foreground=Ui.Brush(drive.UsedPercent>90?"#D6534D":"#087F78"),BorderThickness=new Thickness(0),Margin=new Thickness(31,1,0,4)});var meta=new DockPanel{Margin=new Thickness(31,0,0,0)};var type=new TextBlock{Text=drive.CardTypeLabel,FontSize=10,FontWeight=FontWeights.SemiBold,MaxWidth=109,TextTrimming=TextTrimming.CharacterEllipsis,Foreground=accent,VerticalAlignment=VerticalAlignment.Center};meta.Children.Add(new Border{Child=type,BorderBrush=accent,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(3),Padding=new Thickness(3,0,3,0),Margin=new Thickness(0,0,6,0)});meta.Children.Add(new TextBlock{Text=drive.Detail,FontSize=10,Foreground=Ui.Brush("#64748B"),TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center});panel.Children.Add(meta);var button=Ui.Button(L10n.T(""),()=>navigate(path));button.Content=panel;button.Padding=new Thickness(8,5,8,5);button.Margin=new Thickness(0,0,7,5);button.ToolTip=Ui.HelpTip(drive.ToolTipText,480);button.IsEnabled=drive.Ready; System.Windows.Automation.AutomationProperties.SetName(button, drive.Label + " · " + drive.CardTypeLabel + " · " + drive.Detail); cards.Children.Add(button);}cards.Children.Add(recycleBin.Element);recycleBin.Start();
}
}}
