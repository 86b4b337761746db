using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ExplorateurPlus
{
    // Small pieces that the file pane's menus and background work use.

    /// <summary>The places of the browser that are not folders on a disk.</summary>
    internal static class Browser
    {
        internal static string NewFolderTitle { get { return L10n.T("Nouveau dossier"); } }

        /// <summary>The computer itself (This PC): an entry without a folder path, or a shell name.</summary>
        internal static bool IsThisPCItem(FileItem item)
        {
            return item != null && (string.IsNullOrEmpty(item.FullPath) || item.FullPath.StartsWith("::", StringComparison.Ordinal)
                || item.FullPath.StartsWith("shell:", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>A menu command that runs an action.</summary>
    internal sealed class ActionCommand : ICommand
    {
        private readonly Action run;
        internal ActionCommand(Action run) { this.run = run; }
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) { return true; }
        public void Execute(object parameter) { run(); }
    }

    /// <summary>Modal message and input boxes of the pane.</summary>
    internal static class Dialogs
    {
        internal static Task ShowMessage(string message, Window owner = null)
        {
            Ui.Info(message, owner);
            return Task.FromResult(0);
        }

        /// <summary>Returns the text entered, or null when the box is cancelled.</summary>
        internal static Task<string> ShowInput(string title, string initial, Window owner = null)
        {
            return Task.FromResult(BackupUi.Prompt(owner, title, initial ?? ""));
        }
    }

    internal static class FileOps
    {
        /// <summary>Items with a path of their own take a comment; shares and the parent entry do not.</summary>
        internal static bool CanComment(FileItem item)
        {
            return item != null && !string.IsNullOrEmpty(item.FullPath) && !item.IsNetworkShare && item.Name != "..";
        }

        /// <summary>Creates the folder and returns its path; a bad or taken name throws.</summary>
        internal static string CreateFolder(string parent, string name)
        {
            return BackupFolderCreation.CreateChild(parent, name, CancellationToken.None);
        }
    }

    internal static class BackupFolderCreation
    {
        /// <summary>
        /// Creates one folder in parent and returns its path. The name must pass the program's name
        /// rules; an existing item of that name throws unless existingAllowed and it is a folder.
        /// </summary>
        internal static string CreateChild(string parent, string name, CancellationToken token, bool existingAllowed = false)
        {
            name = (name ?? "").Trim();
            PropertyEditor.ValidateName(name);
            token.ThrowIfCancellationRequested();
            CopyEngine.CheckNoLinks(parent);
            string path = Path.Combine(parent, name);
            if (Directory.Exists(path) && existingAllowed) return path;
            if (Directory.Exists(path) || File.Exists(path))
                throw new IOException(L10n.T("Un élément de ce nom existe déjà : ") + name);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    internal static class PathUtil
    {
        /// <summary>A path on a drive of this computer, not on a network share.</summary>
        internal static bool InComputer(string path)
        {
            return !string.IsNullOrEmpty(path) && path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':';
        }
    }

    /// <summary>The files that this program is writing now, which its menus leave alone.</summary>
    internal static class FilesBeingWritten
    {
        private static readonly Dictionary<string, int> paths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal static bool Has(string path)
        {
            lock (paths) return !string.IsNullOrEmpty(path) && paths.ContainsKey(path);
        }

        /// <summary>Marks a file as being written until the result is disposed.</summary>
        internal static IDisposable Writing(string path)
        {
            lock (paths) { int count; paths.TryGetValue(path, out count); paths[path] = count + 1; }
            return new Mark(path);
        }

        private sealed class Mark : IDisposable
        {
            private string path;
            internal Mark(string path) { this.path = path; }
            public void Dispose()
            {
                if (path == null) return;
                lock (paths) { int count; if (paths.TryGetValue(path, out count) && count > 1) paths[path] = count - 1; else paths.Remove(path); }
                path = null;
            }
        }
    }

    /// <summary>
    /// Spaces out background measurements: after a batch that held the interface for a while,
    /// the next one waits a moment so input and drawing go first.
    /// </summary>
    internal sealed class BackgroundWorkPacer
    {
        private readonly CancellationToken token;
        private readonly System.Diagnostics.Stopwatch busy = System.Diagnostics.Stopwatch.StartNew();

        private BackgroundWorkPacer(CancellationToken token) { this.token = token; }

        internal static BackgroundWorkPacer Start(CancellationToken token) { return new BackgroundWorkPacer(token); }

        internal async Task Gate()
        {
            if (busy.ElapsedMilliseconds >= 50) await Task.Delay(25, token);
            else await Task.Yield();
            busy.Restart();
        }
    }

    internal static class PaneExtensions
    {
        /// <summary>Adds an entry to the menu and returns it.</summary>
        internal static MenuItem Item(this ContextMenu menu, string header, RoutedEventHandler click)
        {
            var item = new MenuItem { Header = header };
            item.Click += click;
            menu.Items.Add(item);
            return item;
        }
    }
}
