using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace ExplorateurPlus
{
    /// <summary>A still frame of a video, as the Windows thumbnail cache gives it.</summary>
    internal static class VideoThumbnailHelper
    {
        /// <summary>The video's frame picture at up to 1920 pixels, frozen; null when Windows has none.</summary>
        internal static async Task<BitmapSource> LoadFrameAsync(StorageFile file)
        {
            try
            {
                using (StorageItemThumbnail thumbnail = await file.GetThumbnailAsync(ThumbnailMode.VideosView, 1920).AsTask().ConfigureAwait(false))
                {
                    if (thumbnail == null || thumbnail.Type != ThumbnailType.Image) return null;
                    var memory = new MemoryStream();
                    using (Stream stream = thumbnail.AsStreamForRead()) await stream.CopyToAsync(memory).ConfigureAwait(false);
                    memory.Position = 0;
                    var image = new BitmapImage();
                    image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = memory; image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException))
            {
                return null;
            }
        }
    }
}
