using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    /// <summary>The dialogs and helpers of Ui that the main window's controller calls.</summary>
    public static partial class Ui
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimum, IntPtr maximum);

        /// <summary>A size for the user, as FormatBytes writes it.</summary>
        internal static string Bytes(long bytes) { return FormatBytes(bytes); }

        /// <summary>
        /// Reads a whole number typed by the user. Blanks, spaces and anything that is not a
        /// number give 0.
        /// </summary>
        internal static int ReadInt(string text)
        {
            int value;
            return int.TryParse((text ?? "").Replace(" ", "").Replace("\u00A0", "").Trim(), out value) ? value : 0;
        }

        /// <summary>
        /// Gives memory back after a large operation: a full collection, then the working set is
        /// trimmed. Where the trim is refused, the collection alone stays done.
        /// </summary>
        internal static void CompactProcessMemory()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            try { SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1)); }
            catch (Exception) { }
        }

        /// <summary>
        /// Whether the current user may rename the item: renaming writes into the parent folder,
        /// so an explicit deny of that right there refuses it, and an allow grants it. A folder
        /// whose rights cannot be read (a share, a drive without ACL) is left to the rename
        /// itself, which reports its own error.
        /// </summary>
        internal static bool HasRenamePermission(string path)
        {
            try
            {
                string parent = Path.GetDirectoryName((path ?? "").TrimEnd('\\'));
                if (string.IsNullOrEmpty(parent)) return false;
                var identity = WindowsIdentity.GetCurrent();
                var sids = new HashSet<IdentityReference>(identity.Groups ?? new IdentityReferenceCollection());
                if (identity.User != null) sids.Add(identity.User);
                const FileSystemRights needed = FileSystemRights.WriteData | FileSystemRights.AppendData;
                bool allowed = false;
                foreach (FileSystemAccessRule rule in Directory.GetAccessControl(parent).GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    if (!sids.Contains(rule.IdentityReference) || (rule.FileSystemRights & needed) == 0) continue;
                    if (rule.AccessControlType == AccessControlType.Deny) return false;
                    allowed = true;
                }
                return allowed;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Runs a rename and gives the renamed entry the attributes (hidden, system, read-only,
        /// archive...) the item had before. The renamed entry is the one new name in the parent
        /// folder after the rename.
        /// </summary>
        internal static void PreservingGroupAttributes(string path, Action rename)
        {
            string parent = Path.GetDirectoryName(path.TrimEnd('\\'));
            FileAttributes? attributes = null;
            HashSet<string> before = null;
            try
            {
                attributes = File.GetAttributes(path);
                before = new HashSet<string>(Directory.EnumerateFileSystemEntries(parent), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception) { }
            rename();
            if (attributes == null || before == null) return;
            try
            {
                string[] added = Directory.EnumerateFileSystemEntries(parent).Where(entry => !before.Contains(entry)).ToArray();
                if (added.Length == 1 && File.GetAttributes(added[0]) != attributes.Value)
                    File.SetAttributes(added[0], attributes.Value);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A modal dialog with a message, a warning mark when asked, and one button per entry of
        /// buttons. Closing it without a choice reports Cancel.
        /// </summary>
        internal static Task<TaskDialogResult> TaskDialogAsync(Window owner, string title, string content,
            TaskDialogCommonButtons common, TaskDialogButton[] buttons, VistaTaskDialogIcon icon)
        {
            var dialog = Dialog(owner, title, 520);
            int chosen = Convert.ToInt32(ButtonType.Cancel);
            var root = new DockPanel { Margin = new Thickness(22) };
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(actions, Dock.Bottom);
            root.Children.Add(actions);
            if (icon == VistaTaskDialogIcon.Warning)
            {
                var mark = Text("⚠", 28, "#B45309");
                mark.Margin = new Thickness(0, 0, 16, 0);
                DockPanel.SetDock(mark, Dock.Left);
                root.Children.Add(mark);
            }
            root.Children.Add(Text(content, 14, "#192C43"));
            foreach (var entry in buttons)
            {
                int id = entry.ButtonId;
                var button = new Button { Content = entry.ButtonText, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 5, 14, 5) };
                // The first button is the default and Cancel answers Escape.
                button.IsDefault = actions.Children.Count == 0;
                button.IsCancel = id == Convert.ToInt32(ButtonType.Cancel);
                button.Click += delegate { chosen = id; dialog.Close(); };
                actions.Children.Add(button);
            }
            dialog.Content = root;
            dialog.ShowDialog();
            return Task.FromResult(new TaskDialogResult(chosen));
        }

        /// <summary>
        /// Asks which places a duplicate search covers once network places are known: all of
        /// them, only the places of this PC, or only the others. Cancel when the dialog is closed.
        /// </summary>
        internal static Task<DuplicateScanOptionsDialog.PersonalFilesBehavior> AskPersonalFilesBehaviorAsync(Window owner, string title, Func<Preferences> read)
        {
            int places = 0;
            try { places = read().NetworkLocations.Count; } catch (Exception) { }
            return Task.FromResult(new DuplicateScanOptionsDialog(owner, title, places).Ask());
        }

        /// <summary>Tells that an archive was created and where.</summary>
        internal static void ReportArchive(Window owner, string path, string title, string message)
        {
            MessageBox.Show(owner, message + Environment.NewLine + Environment.NewLine + path, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Tells that an operation failed, with the reason.</summary>
        internal static void ReportFailure(Window owner, string title, Exception error)
        {
            MessageBox.Show(owner, L10n.T("L’opération a échoué : ") + error.GetBaseException().Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
