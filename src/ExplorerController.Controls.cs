using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    /// <summary>
    /// The named controls of the main window (Main.xaml) that the controller reads by bare name,
    /// and the small helpers its pieces share.
    /// </summary>
    public sealed partial class ExplorerController
    {
        // Copy options and clipboard line that only TransferFilesAsync reads. Nothing calls it
        // (paste, drop and duplicate go through PasteOrMove), so the window has no such controls.
        private TextBox NameBox, FilterBox, MinSizeBox, MaxSizeBox, MinKBox, MaxKBox, ExcludedPathsBox;
        private ComboBox CriteriaBox, IfExistsBox, ProcessModeBox;
        private CheckBox IncrementalBox, ArchiveBox;
        private TextBlock TheButtonClipItSha;
        // Picture paste: file name and format.
        private TextBox ImageNameBox;
        private RadioButton JpegRadio, BmpRadio;

        /// <summary>Binds the picture paste fields to the window's elements of the same name.</summary>
        private void BindWindowControls()
        {
            ImageNameBox = Find<TextBox>("ImageNameBox");
            JpegRadio = Find<RadioButton>("JpegRadio"); BmpRadio = Find<RadioButton>("BmpRadio");
        }

        /// <summary>The number typed in a box, 0 when it holds none.</summary>
        private static int Number(TextBox box) { return Ui.ReadInt(box.Text); }

        /// <summary>The pane a paste goes to: the active one.</summary>
        private FilePane GetPane() { return activePane; }

        private void SetBusy(bool value, string text)
        {
            SetBusy(value);
            if (text != null) Status(text);
        }

        /// <summary>The Cancel button of a running transfer or archive.</summary>
        private void CancelTransfer() { Cancel(); }

        /// <summary>Runs an action on the window's thread, from any thread.</summary>
        private void Dispatch(Action action) { window.Dispatcher.BeginInvoke(action); }

        /// <summary>
        /// Tells every tab of the window about a change made outside its own listing: deleted
        /// paths leave the lists, a rename is followed, a finished copy refreshes.
        /// </summary>
        private void Broadcast(string message, object payload)
        {
            Dispatch(delegate
            {
                if (message == "PathsDeleted") { ApplyRemovedPaths((string[])payload); BuildPlaces(); }
                else if (message == "PathRenamed")
                {
                    var rename = (object[])payload;
                    RefreshKnownRenames(new[] { Tuple.Create((string)rename[0], (string)rename[1]) });
                }
                else if (message == "CopyCompleted") { left.Refresh(); right.Refresh(); }
            });
        }

        /// <summary>How two paths of the file system are compared: Windows ignores case.</summary>
        private const StringComparison PathComparison = StringComparison.OrdinalIgnoreCase;

        /// <summary>The system folders in which a transfer never replaces a file.</summary>
        private static IEnumerable<string> ProtectedFolders
        {
            get
            {
                return new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData }
                    .Select(Environment.GetFolderPath).Where(path => path.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>Full path without trailing separators, so "X:\" gives "X:".</summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>The pinned places of the sidebar are rebuilt after a move changed them.</summary>
        private void RefreshQuickAccess() { BuildPlaces(); }

        /// <summary>
        /// Drive captions show the free space: they are measured again, and the task ends when
        /// every caption is known.
        /// </summary>
        private Task RefreshDriveSpaceAsync()
        {
            RefreshDriveLists();
            return Task.WhenAll(driveCaptionJobs.Values.ToArray());
        }

        /// <summary>
        /// One job per drive, kept until RefreshDriveLists clears them: a drive without a ready
        /// volume is captioned by its name, a ready one by its label and free space.
        /// </summary>
        private Task<string> CachedDriveCaptionAsync(DriveInfo drive)
        {
            Task<string> job;
            if (!driveCaptionJobs.TryGetValue(drive.Name, out job))
            {
                job = Task.Run(() =>
                {
                    try
                    {
                        if (!drive.IsReady) return drive.Name;
                        string label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? drive.Name : drive.Name.TrimEnd('\\') + " " + drive.VolumeLabel;
                        return label + " · " + Ui.FormatBytes(drive.AvailableFreeSpace) + L10n.T(" libres");
                    }
                    catch (Exception) { return drive.Name; }
                });
                driveCaptionJobs[drive.Name] = job;
            }
            return job;
        }

        /// <summary>A caption that the language switch leaves as it is.</summary>
        private static TextBlock LabelText(string caption)
        {
            var text = new TextBlock { Text = caption, TextTrimming = TextTrimming.CharacterEllipsis };
            L10n.KeepData(text);
            return text;
        }

        /// <summary>
        /// Whether the exclusions leave out the selected folders themselves: each selected folder
        /// is one of the excluded paths.
        /// </summary>
        private bool ExcludesSourceDirectories(string[] sources)
        {
            var excluded = new HashSet<string>(SyncSafety.Entries(ExcludedPathsBox.Text).Select(NormalizePath), StringComparer.OrdinalIgnoreCase);
            var folders = sources.Where(Directory.Exists).ToArray();
            return folders.Length > 0 && folders.All(folder => excluded.Contains(NormalizePath(folder)));
        }

        /// <summary>Shows the end of a transfer run by TransferFilesAsync.</summary>
        private void FinishTransfer(CopyReport report, Stopwatch stopwatch, bool move, int processed, int selected)
        {
            bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
            bar.Value = 100;
            SetText("PercentLabel", "100 %");
            SetText("TransferTitle", move ? "Déplacement terminé" : "Copie terminée");
            SetText("CountLabel", string.Format(L10n.T("{0} élément(s) sélectionné(s) · {1} traité(s)"), selected, processed));
            SetText("TransferDetail", string.Format(L10n.T("{0:0.0} s"), stopwatch.Elapsed.TotalSeconds));
            Status(L10n.T("Opération terminée.") + " " + report);
        }
    }
}
