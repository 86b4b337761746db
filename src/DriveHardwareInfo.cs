/*
 * Plain record of a drive's identified hardware (brand, model, serial, connection, bus, media,
 * PCIe link, spindle speed), read by drive card labels.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Text.RegularExpressions; using System.Management;
namespace ExplorateurPlus {
 public sealed class DriveHardwareInfo { public string Manufacturer,Model,Serial; public bool BrandInferred; internal DriveConnection Connection; internal StorageBus Bus; internal StorageMedia Media; internal string PcieLink; internal uint SpindleRpm; }
}
