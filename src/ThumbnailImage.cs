/*
 * Image control that shows the icon of the FileItem in its DataContext at once, then may replace
 * it asynchronously with a custom folder icon or a thumbnail from ThumbnailService. A request
 * counter makes each Update a new generation, and results that arrive after an await are dropped
 * if a newer Update or an unload has happened since. The control listens to
 * ThumbnailService.Changed only while loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ExplorateurPlus
{
    public sealed class ThumbnailImage : Image
    {
        /// <summary>
        /// Generation number; any asynchronous result is applied only if this still equals the
        /// value captured when its Update started.
        /// </summary>
        int request;
        /// <summary>
        /// True while Source shows a custom folder icon, which ResizeIcon uses to choose the size.
        /// </summary>
        bool customIcon;
        public static readonly DependencyProperty IconOnlyProperty = DependencyProperty.Register(
            "IconOnly",
            typeof(bool),
            typeof(ThumbnailImage),
            new PropertyMetadata(false, (sender, args) => ((ThumbnailImage)sender).Update()));
        public static readonly DependencyProperty DefaultIconSizeProperty = DependencyProperty.Register(
            "DefaultIconSize",
            typeof(double),
            typeof(ThumbnailImage),
            new PropertyMetadata(20.0, (sender, args) => ((ThumbnailImage)sender).ResizeIcon()));

        public ThumbnailImage()
        {
            Stretch = Stretch.Uniform;
            ResizeIcon();
            Loaded += (s, e) =>
            {
                ThumbnailService.Changed += Update;
                Update();
            };
            DataContextChanged += (s, e) => Update();
            Unloaded += (s, e) =>
            {
                ThumbnailService.Changed -= Update;
                // Bumping the counter makes pending awaits in Update discard their results.
                request++;
            };
        }

        void ResizeIcon()
        {
            // With a custom icon and IconOnly set, the service size is used; otherwise, or if that
            // size is zero, DefaultIconSize applies, 20 by default.
            var size = customIcon && (bool)GetValue(IconOnlyProperty) ? ThumbnailService.CustomFolderIconSize : 0;
            Width = Height = size > 0 ? size : (double)GetValue(DefaultIconSizeProperty);
        }

        async void Update()
        {
            var current = ++request;
            var item = DataContext as FileItem;
            var iconOnly = (bool)GetValue(IconOnlyProperty);
            customIcon = false;
            ResizeIcon();
            // The converter icon is an immediate placeholder; with IconOnly set, plain files get
            // no image at all.
            Source = item != null && (!iconOnly || item.IsDirectory) ? (ImageSource)new FileIcon().Convert(item, typeof(ImageSource), null, System.Globalization.CultureInfo.CurrentCulture) : null;
            // An unloaded control keeps only the placeholder, since Loaded calls Update again.
            if (!IsLoaded || item == null)
                return;
            try
            {
                if (CustomFolderIcon.IsCandidate(item))
                {
                    var folderIcon = await ThumbnailService.GetFolderIconAsync(item);
                    // The DataContext or load state may have changed during the await.
                    if (current != request || !IsLoaded) return;
                    if (folderIcon != null)
                    {
                        customIcon = true;
                        ResizeIcon();
                        Source = folderIcon;
                        return;
                    }
                }

                if (iconOnly || !ThumbnailService.IsEnabled(item))
                    return;
                var image = await ThumbnailService.GetAsync(item);
                // The service setting is checked again because it can change while the thumbnail
                // loads.
                if (current != request || !IsLoaded || !ThumbnailService.IsEnabled(item) || image == null)
                    return;
                // Folder thumbnails are drawn into a folder shape tinted with the item's icon
                // color.
                Source = item.IsDirectory ? FolderIcon.Draw(item.IconColor, image) : image;
            }
            catch (Exception)
            {
            }
        }
    }
}
