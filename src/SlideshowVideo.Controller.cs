using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace ExplorateurPlus
{
    internal static partial class SlideshowVideo
    {
        /// <summary>
        /// Starts this program again as an MP4 render agent ("--agent-rendu"), so other PCs of the
        /// network can hand it slideshow chunks to render.
        /// </summary>
        internal static void LaunchRenderAgent()
        {
            string program = Assembly.GetEntryAssembly().Location;
            Process.Start(new ProcessStartInfo(program, "--agent-rendu") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(program) });
        }

        /// <summary>
        /// Whether an archive of these paths holds videos that are rendered for it: the selected
        /// video files, and with folders set, the videos found directly in the selected folders.
        /// </summary>
        internal static bool ShouldRender(IEnumerable<string> paths, bool folders)
        {
            foreach (string path in paths)
            {
                if (File.Exists(path) && MediaHints.Kind(path) == "Vidéo") return true;
                if (folders && Directory.Exists(path))
                {
                    try { if (Directory.EnumerateFiles(path).Any(file => MediaHints.Kind(file) == "Vidéo")) return true; }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            return false;
        }

        /// <summary>
        /// Before videos are rendered into an archive, the user confirms the work; false when the
        /// user declines. Without videos to render nothing is asked.
        /// </summary>
        internal static bool AskBeforeLaunchIfNeeded(Window owner, IEnumerable<string> paths, string destination)
        {
            if (!ShouldRender(paths, false)) return true;
            return MessageBox.Show(owner, string.Format(BackupUi.T(
                "Les vidéos sélectionnées seront préparées pour l’archive {0}. Cette étape peut être longue. Continuer ?",
                "The selected videos will be prepared for the archive {0}. This step may take a while. Continue?"), Path.GetFileName(destination)),
                "Browser++", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes;
        }
    }
}
