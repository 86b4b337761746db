/*
 * Holds thumbnail preferences: per-kind flags that all default to on, plus a custom folder icon
 * size that Copy keeps only within the allowed range.
 */
using System.Drawing.Imaging;
using System.Windows;
using Microsoft.Win32;
namespace ExplorateurPlus {
  public sealed class ThumbnailOptions {
    internal const int MinimumIconSize = 8;
    internal const int MaximumIconSize = 160;
    public int CustomFolderIconSize { get; set; }
    public bool Images { get; set; }
    public bool Music { get; set; }
    public bool Videos { get; set; }
    public bool Documents { get; set; }
    public ThumbnailOptions() { Images = Music = Videos = Documents = true; }
    /// <summary>
    /// A size outside 8–160 is copied as 0, e.g. 200 gives 0 and 8 stays 8, while the flags are
    /// copied as they are.
    /// </summary>
    public ThumbnailOptions Copy() { return new ThumbnailOptions { Images = Images, Music = Music, Videos = Videos, Documents = Documents, CustomFolderIconSize = CustomFolderIconSize >= MinimumIconSize && CustomFolderIconSize <= MaximumIconSize ? CustomFolderIconSize : 0 }; }
  }
}
