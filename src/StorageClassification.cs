namespace ExplorateurPlus
{
    /// <summary>
    /// Bus of a disk as the Storage namespace reports it (MSFT_Disk.BusType, STORAGE_BUS_TYPE):
    /// DriveHardware and DiskCircle cast the WMI number straight to this type.
    /// </summary>
    internal enum StorageBus : ushort
    {
        Unknown = 0,
        Scsi = 1,
        Atapi = 2,
        Ata = 3,
        FireWire = 4,
        Ssa = 5,
        Fibre = 6,
        Usb = 7,
        Raid = 8,
        IScsi = 9,
        Sas = 10,
        Sata = 11,
        Sd = 12,
        Mmc = 13,
        Virtual = 14,
        FileBackedVirtual = 15,
        Spaces = 16,
        Nvme = 17,
        Scm = 18,
        Ufs = 19,
        NvmeOverFabrics = 20
    }

    /// <summary>Media of a physical disk (MSFT_PhysicalDisk.MediaType); 0 is unspecified.</summary>
    internal enum StorageMedia : ushort
    {
        Unspecified = 0,
        Hdd = 3,
        Ssd = 4
    }

    /// <summary>How a drive is attached, as the drive cards show it; the default is Unknown.</summary>
    internal enum DriveConnection
    {
        Unknown,
        Internal,
        Usb,
        Optical,
        Network
    }
}
