/*
 * Bundles public delegate fields and a LocalStore reference into one object, and every field stays
 * null until something assigns it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace ExplorateurPlus
{
    sealed class ImageViewerHost
    {
        public Action<string> OpenExternally;
        public Action<string> PlayVideo;
        public Action<string[]> Slideshow;
        /// <summary>
        /// The only callback that returns a Task, so a caller can await the deletion.
        /// </summary>
        public Func<string[], bool, Window, Task> Delete;
        public Action<string> Closed;
        public Action<string> Status;
        public LocalStore Store;
    }
}
