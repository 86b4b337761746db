/*
 * Decodes two images embedded in the assembly, "app.ico" and "app.png", on the first read of each
 * property, then caches them in static fields so that later reads return the same frozen object.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace ExplorateurPlus
{
    public static class AppAssets
    {
        static ImageSource logo;
        static ImageSource icon;

        public static ImageSource Icon
        {
            get
            {
                if (icon == null)
                {
                    using (Stream stream = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("app.ico"))
                    {
                        // OnLoad reads all the pixels now, so the frame stays valid after the
                        // using block disposes the stream.
                        BitmapFrame frame = BitmapFrame.Create(stream,
                            BitmapCreateOptions.PreservePixelFormat,
                            BitmapCacheOption.OnLoad);
                        // A frozen image is read-only and can be used from any thread.
                        frame.Freeze();
                        icon = frame;
                    }
                }
                return icon;
            }
        }

        public static ImageSource Logo
        {
            get
            {
                if (logo == null)
                {
                    using (Stream stream = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("app.png"))
                    {
                        // A missing resource gives a null stream, which is reported here before
                        // decoding starts.
                        if (stream == null)
                            throw new InvalidDataException("Le logo de Browser++ est absent.");
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        // This is set between BeginInit and EndInit, so the image is fully read
                        // before the stream closes.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.StreamSource = stream;
                        image.EndInit();
                        image.Freeze();
                        logo = image;
                    }
                }
                return logo;
            }
        }
    }
}
