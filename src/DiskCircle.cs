/*
 * Reads the layout of physical disks through WMI and draws each disk as a ring of slices sized in
 * proportion to its partitions. DiskLayout.Read lists Win32_DiskDrive entries, then updates them
 * or adds new ones from MSFT_Disk. It then groups MSFT_Partition rows by disk number and, in
 * technical mode, completes volume details from MSFT_Volume. Each disk's partitions are checked by
 * calling Slices, which also inserts unallocated gaps. A layout that fails the check gets a Note
 * and leaves LayoutKnown false. DiskCircle.OnRender calls Slices again and draws one wedge per
 * slice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace ExplorateurPlus;

/// <summary>Tranche d’un disque physique ; les espaces entre partitions sont affichés comme “non alloué”.</summary>
public sealed class DiskSlice
{
	public int Number;
	public string Label = "", FileSystem = "", Kind = "";
	public ulong Offset, Size;
	public bool Unallocated;
	internal string Letter, VolumeName;
	/// <summary>
	/// Null means unknown; it is only filled in technical mode, from DriveInfo or MSFT_Volume.
	/// </summary>
	internal ulong? FreeBytes;
	internal bool Hidden, Boot, System, ReadOnly;
	/// <summary>
	/// May be null; ReadVolumeDetails uses these paths to match volumes to partitions.
	/// </summary>
	internal string[] AccessPaths;
	/// <summary>
	/// Size is clamped to long.MaxValue before the cast, so a huge ulong cannot turn negative in
	/// FormatBytes.
	/// </summary>
	public string Description => Label + " · " + Ui.FormatBytes((long)Math.Min(Size, (ulong)long.MaxValue)) + (FileSystem.Length > 0 ? " · " + FileSystem : "") + (Kind.Length > 0 ? " · " + Kind : "");
}
public sealed class DiskMap
{
	public int Number;
	public string Model = "", Style = "", Note = "";
	public ulong Size;
	public bool LayoutKnown, Virtual;
	internal StorageBus Bus;
	internal ulong LogicalSector, PhysicalSector;
	/// <summary>
	/// Stays -1 when MSFT_Disk reports no HealthStatus.
	/// </summary>
	internal int Health = -1;
	internal bool Offline, ReadOnly;
	public List<DiskSlice> Partitions = [];
	/// <summary>
	/// Walks partitions by offset, skips zero-size ones and fills every hole with a gap slice.
	/// Example: Size 100, parts at 10 (size 20) and 40 (size 50) give gap 0–10, part, gap 30–40,
	/// part, gap 90–100.
	/// </summary>
	public List<DiskSlice> Slices()
	{
		var result = new List<DiskSlice>(); ulong position = 0;
		foreach (var part in Partitions.OrderBy(p => p.Offset))
		{
			if (part.Size == 0) continue;
			// Offset < position detects overlap. Offset > Size is tested before Size - Offset so
			// the subtraction cannot wrap.
			if (part.Offset < position || part.Offset > Size || part.Size > Size - part.Offset) throw new InvalidDataException(BackupUi.T("Disposition incohérente : relancez l’actualisation.", "Inconsistent layout: refresh the display."));
			if (part.Offset > position) result.Add(Gap(position, part.Offset - position));
			result.Add(part); position = part.Offset + part.Size;
		}
		if (Size > position) result.Add(Gap(position, Size - position));
		return result;
	}
	private static DiskSlice Gap(ulong offset, ulong size) => new() { Offset = offset, Size = size, Unallocated = true, Label = BackupUi.T("Non alloué / réserves d’alignement", "Unallocated / alignment reserves") };
}
public static class DiskLayout
{
	/// <summary>
	/// A missing property gives null instead of throwing, so U yields 0 and S yields an empty
	/// string.
	/// </summary>
	private static object Value(ManagementBaseObject o, string key) { try { return o[key]; } catch (ManagementException) { return null; } }
	private static ulong U(ManagementBaseObject o, string key) { var value = Value(o, key); return value == null ? 0 : Convert.ToUInt64(value); }
	private static string S(ManagementBaseObject o, string key) => Convert.ToString(Value(o, key)).Trim();
	/// <summary>
	/// Each query waits at most eight seconds; ReturnImmediately false makes the enumeration
	/// complete before objects are returned.
	/// </summary>
	private static ManagementObjectSearcher Query(string scope, string query) => new(scope, query, new EnumerationOptions { Timeout = TimeSpan.FromSeconds(8), ReturnImmediately = false });
	public static List<DiskMap> Read(CancellationToken token, bool technical = false)
	{
		var disks = new List<DiskMap>();
		// Runs outside the try, so a failure of this query reaches the caller, unlike the Storage
		// queries below.
		using (var searcher = Query(@"root\CIMV2", "SELECT Index, Model, Size FROM Win32_DiskDrive"))
		using (var objects = searcher.Get()) foreach (ManagementObject o in objects) using (o) { token.ThrowIfCancellationRequested(); disks.Add(new DiskMap { Number = (int)U(o, "Index"), Model = S(o, "Model"), Size = U(o, "Size") }); }
		// Any failure other than cancellation from here on marks every disk's layout unknown, with
		// the base exception message as its note. Cancellation is rethrown.
		try
		{
			using (var searcher = Query(@"root\Microsoft\Windows\Storage", "SELECT Number, FriendlyName, Size, PartitionStyle, BusType, LogicalSectorSize, PhysicalSectorSize, HealthStatus, IsOffline, IsReadOnly FROM MSFT_Disk"))
			using (var objects = searcher.Get()) foreach (ManagementObject o in objects) using (o)
			{
				token.ThrowIfCancellationRequested(); int n = (int)U(o, "Number");
				// Disks are matched on Win32 Index equals MSFT Number. A disk known only to
				// MSFT_Disk is added, and MSFT values overwrite Model and Size.
				var disk = disks.FirstOrDefault(d => d.Number == n) ?? new DiskMap { Number = n }; if (!disks.Contains(disk)) disks.Add(disk);
				// PartitionStyle 2 maps to GPT and 1 to MBR; anything else counts as RAW. Health
				// is set only when the property is present.
				disk.Model = S(o, "FriendlyName"); disk.Size = U(o, "Size"); int style = (int)U(o, "PartitionStyle"); disk.Style = style == 2 ? "GPT" : style == 1 ? "MBR" : "RAW"; disk.Bus = (StorageBus)(ushort)U(o, "BusType"); disk.Virtual = disk.Bus is StorageBus.Virtual or StorageBus.FileBackedVirtual or StorageBus.Spaces; disk.LogicalSector = U(o, "LogicalSectorSize"); disk.PhysicalSector = U(o, "PhysicalSectorSize"); if (Value(o, "HealthStatus") != null) disk.Health = (int)U(o, "HealthStatus"); disk.Offline = Convert.ToBoolean(Value(o, "IsOffline")); disk.ReadOnly = Convert.ToBoolean(Value(o, "IsReadOnly"));
			}
			var by = new Dictionary<int, List<DiskSlice>>();
			using (var searcher = Query(@"root\Microsoft\Windows\Storage", "SELECT DiskNumber, PartitionNumber, DriveLetter, Offset, Size, GptType, MbrType, AccessPaths, IsHidden, IsBoot, IsSystem, IsReadOnly FROM MSFT_Partition"))
			using (var objects = searcher.Get()) foreach (ManagementObject o in objects) using (o)
			{
				// Only a single letter after trimming NUL and spaces becomes Letter. A ready drive
				// supplies its volume name, file system and, in technical mode, free space. IO or
				// access errors keep the "Partition N" or letter label.
				token.ThrowIfCancellationRequested(); int n = (int)U(o, "DiskNumber"); if (!by.TryGetValue(n, out var list)) by[n] = list = []; var p = new DiskSlice { Number = (int)U(o, "PartitionNumber"), Offset = U(o, "Offset"), Size = U(o, "Size"), Kind = PartitionKind(S(o, "GptType"), (int)U(o, "MbrType")) }; string letter = S(o, "DriveLetter").Trim('\0', ' '); p.Hidden = Convert.ToBoolean(Value(o, "IsHidden")); p.Boot = Convert.ToBoolean(Value(o, "IsBoot")); p.System = Convert.ToBoolean(Value(o, "IsSystem")); p.ReadOnly = Convert.ToBoolean(Value(o, "IsReadOnly")); p.AccessPaths = (Value(o, "AccessPaths") as string[]); p.Label = BackupUi.T("Partition ", "Partition ") + p.Number; if (letter.Length == 1 && char.IsLetter(letter[0])) { p.Letter = letter + ":"; p.Label = p.Letter; try { var drive = new DriveInfo(letter + @":\"); if (drive.IsReady) { p.VolumeName = drive.VolumeLabel; p.Label = p.VolumeName + " (" + p.Letter + ")"; p.FileSystem = drive.DriveFormat; if (technical) p.FreeBytes = (ulong)drive.TotalFreeSpace; } } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } } list.Add(p);
			}
			if (technical) ReadVolumeDetails(by.Values.SelectMany(list => list), token);
			// A disk with partitions is validated through Slices. A RAW disk without partitions
			// counts as known and renders as one gap. Otherwise the disk only gets a note.
			foreach (var disk in disks)
				if (by.TryGetValue(disk.Number, out var list)) { disk.Partitions = list; try { disk.Slices(); disk.LayoutKnown = true; } catch (InvalidDataException ex) { disk.Note = ex.Message; } }
				else if (disk.Style == "RAW") disk.LayoutKnown = true; else disk.Note = BackupUi.T("Partitions non exposées par Windows.", "Partitions not exposed by Windows.");
		}
		catch (OperationCanceledException) { throw; }
		catch (Exception ex) { foreach (var disk in disks) { disk.LayoutKnown = false; disk.Note = BackupUi.T("Disposition indisponible : ", "Layout unavailable: ") + ex.GetBaseException().Message; } }
		// Sorted by disk number whatever order the queries returned.
		return disks.OrderBy(d => d.Number).ToList();
	}
	/// <summary>
	/// Keys are access paths without a trailing backslash, compared case-insensitively. A later
	/// partition with the same path overwrites the earlier one. Only fields that are still empty
	/// are filled, so DriveInfo values take precedence. The listed errors are swallowed, leaving
	/// details partial.
	/// </summary>
	private static void ReadVolumeDetails(IEnumerable<DiskSlice> partitions, CancellationToken token)
	{
		var available = new Dictionary<string, DiskSlice>(StringComparer.OrdinalIgnoreCase);
		foreach (var part in partitions) foreach (string path in part.AccessPaths ?? []) if (!string.IsNullOrWhiteSpace(path)) available[path.TrimEnd('\\')] = part;
		DiskSlice part2; // MSFT_Volume.Path est ce même point d’accès moderne.
		try { using var s = Query(@"root\Microsoft\Windows\Storage", "SELECT Path, FileSystem, FileSystemLabel, SizeRemaining FROM MSFT_Volume"); using var objects = s.Get(); foreach (ManagementObject o in objects) using (o) { token.ThrowIfCancellationRequested(); if (!available.TryGetValue(S(o, "Path").TrimEnd('\\'), out part2)) continue; if (string.IsNullOrEmpty(part2.VolumeName)) part2.VolumeName = S(o, "FileSystemLabel"); if (string.IsNullOrEmpty(part2.FileSystem)) part2.FileSystem = S(o, "FileSystem"); if (!part2.FreeBytes.HasValue && Value(o, "SizeRemaining") != null) part2.FreeBytes = U(o, "SizeRemaining"); } }
		catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException or TimeoutException) { }
	}
	/// <summary>
	/// Braces are removed and the text lowercased before the four known type ids are matched.
	/// Otherwise MBR type 39 gives Recovery, then the raw GPT text is shown, or "MBR n" when there
	/// is none: gpt "" with mbr 7 gives "MBR 7".
	/// </summary>
	public static string PartitionKind(string gpt, int mbr) => gpt.Trim('{', '}').ToLowerInvariant() switch
	{
		"c12a7328-f81f-11d2-ba4b-00a0c93ec93b" => BackupUi.T("Système EFI", "EFI system"), "e3c9e316-0b5c-4db8-817d-f92df00215ae" => BackupUi.T("Réservée Microsoft", "Microsoft reserved"), "de94bba4-06d1-4d40-a16a-bfd50179d6ac" => BackupUi.T("Récupération", "Recovery"), "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7" => BackupUi.T("Données", "Data"), _ when mbr == 39 => BackupUi.T("Récupération", "Recovery"), _ => gpt.Length > 0 ? gpt : "MBR " + mbr
	};
}

/// <summary>Anneau des partitions d’un disque, proportionnel à leurs tailles.</summary>
public sealed class DiskCircle : System.Windows.FrameworkElement
{
	public DiskMap Disk;
	private static readonly string[] palette = ["#42A5F5", "#26A69A", "#FFB74D", "#AB80D7", "#EF7B79", "#A4BD51"];
	/// <summary>
	/// Colour cycles on the partition number modulo 6, for example 7 → index 1, and gaps are grey.
	/// Math.Abs keeps the index non-negative.
	/// </summary>
	public static Brush SliceBrush(DiskSlice part) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(part.Unallocated ? "#6B7280" : palette[Math.Abs(part.Number) % palette.Length]));
	protected override void OnRender(DrawingContext dc)
	{
		// Three pixels are left so the pen outline is not clipped.
		base.OnRender(dc); var center = new Point(ActualWidth / 2, ActualHeight / 2); double radius = Math.Min(ActualWidth, ActualHeight) / 2 - 3;
		if (radius <= 0 || Disk == null) return; var pen = new Pen(Ui.Brush("#64748B"), 1);
		dc.DrawEllipse(Ui.Brush("#F5F7FA"), pen, center, radius, radius);
		if (Disk.LayoutKnown && Disk.Size > 0) foreach (var part in Disk.Slices())
		{
			// Angle négatif : les partitions sont rangées dans l’ordre croissant depuis le haut.
			double start = 2 * Math.PI * ((double)part.Offset / Disk.Size) - Math.PI / 2, sweep = 2 * Math.PI * ((double)part.Size / Disk.Size);
			// A slice covering the whole disk has its arc start and end at the same point, so it
			// is drawn as a full ellipse.
			if (sweep >= 2 * Math.PI - 1e-10) { dc.DrawEllipse(SliceBrush(part), pen, center, radius, radius); continue; }
			// Each wedge runs from the center to the start point, then along a clockwise arc, with
			// the large-arc flag when the sweep exceeds π. It is drawn with no pen. Example:
			// offset 25 and size 50 on a disk of 100 starts at 0 rad (right) and sweeps π.
			var g = new System.Windows.Media.StreamGeometry(); using (var x = g.Open()) { x.BeginFigure(center, true, true); x.LineTo(new Point(center.X + radius * Math.Cos(start), center.Y + radius * Math.Sin(start)), true, false); x.ArcTo(new Point(center.X + radius * Math.Cos(start + sweep), center.Y + radius * Math.Sin(start + sweep)), new Size(radius, radius), 0, sweep > Math.PI, SweepDirection.Clockwise, true, false); } g.Freeze(); dc.DrawGeometry(SliceBrush(part), null, g);
		}
		// The white disc at 58% of the radius covers the wedge centers.
		dc.DrawEllipse(Brushes.White, pen, center, radius * .58, radius * .58); // anneau percé du donut
	}
}
