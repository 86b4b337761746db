/*
 * Walks the WPF logical tree to collect the slideshow menu's interactive controls and its combo
 * boxes, and runs the gallery's image-loading loop. The loop asks the gallery for the next panel
 * index, loads that path's image through galleryLoader, prepares and sets it, then yields to the
 * dispatcher. The galleryLoad field holds the running loop's cancellation source, so a second call
 * returns while a loop is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace ExplorateurPlus;

public sealed partial class SlideshowView
{
    /// <summary>
    /// Depth-first and lazy: the element is yielded before its descendants, only the control types
    /// listed here are returned, and other elements are only searched through.
    /// </summary>
    internal static IEnumerable<Control> SlideshowMenuControls(FrameworkElement element)
    {
        if (element is Control control
            && (
                control is Button
                || control is CheckBox
                || control is ComboBox
                || control is Expander
                || control is Slider
                || control is TextBox
                )
            )
            yield return control;

        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<FrameworkElement>())
        {
            foreach (var other in SlideshowMenuControls(child))
                yield return other;
        }
    }

    private enum MaterialSurface
    {
        Frame,
        Wall,
        Floor,
        Ceiling,
    }

    private async void GalleryLoadRun()
    {
        if (!galleryActive || galleryLoad is not null)
            return;

        var cancellation = new CancellationTokenSource();

        galleryLoad = cancellation;

        try
        {
            int item;

            // A negative index from NextPanel ends the loop.
            while ((item = gallery.NextPanel()) >= 0)
            {
                var path = paths[item];

                BitmapSource? image;

                try
                {
                    image = await galleryLoader(path, cancellation.Token);

                    await gallery.PrepareObjectAsync(item, image);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    image = null;
                }

                if (cancellation.IsCancellationRequested || !galleryActive)
                    break;

                gallery.SetPhoto(item, image);

                // Lets pending input and rendering run between panels; the state is checked again
                // afterwards because the gallery may have been closed or cancelled meanwhile.
                await Dispatcher.Yield(DispatcherPriority.Background);

                if (cancellation.IsCancellationRequested || !galleryActive)
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clears the field only if it still holds this loop's source, leaving any other source
            // stored there untouched.
            if (ReferenceEquals(galleryLoad, cancellation))
                galleryLoad = null;

            cancellation.Dispose();
        }
    }

    private static IEnumerable<ComboBox> MenuChoices(FrameworkElement element)
    {
        // A combo box is returned without searching inside it, so combo boxes nested within one
        // are never visited.
        if (element is ComboBox choice)
        {
            yield return choice;

            yield break;
        }

        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<FrameworkElement>())
        {
            foreach (var other in MenuChoices(child))
                yield return other;
        }
    }
}
