using System;
using System.IO;
using System.Threading;

namespace ExplorateurPlus
{
    /// <summary>The name an item keeps after a rename.</summary>
    internal static class RenameConventions
    {
        /// <summary>
        /// The typed name as Windows stores it: without surrounding spaces nor trailing dots. A
        /// name that leaves nothing keeps the original, as a rename in Windows does.
        /// </summary>
        internal static string PreserveOriginal(string original, string name)
        {
            string typed = (name ?? "").Trim().TrimEnd('.', ' ');
            return typed.Length == 0 ? original : typed;
        }
    }

    /// <summary>The names of the program's own .RBDB files.</summary>
    internal static class MountFileMetadata
    {
        internal const string Extension = ".RBDB";

        /// <summary>The base name trimmed, followed by the extension in capitals.</summary>
        internal static string FormatManagedName(string name)
        {
            string trimmed = (name ?? "").Trim();
            if (trimmed.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) trimmed = trimmed.Substring(0, trimmed.Length - Extension.Length);
            trimmed = trimmed.Trim().TrimEnd('.');
            return trimmed.Length == 0 ? "" : trimmed + Extension;
        }
    }

    /// <summary>Removes items one at a time, through the Windows shell (recycle bin or for good).</summary>
    internal static class MountUndoLog
    {
        internal static void MoveToRecycleBin(string path) { Remove(path, false); }

        internal static void DeletePermanently(string path) { Remove(path, true); }

        private static void Remove(string path, bool permanent)
        {
            if (!FileDeletion.ExecuteAsync(IntPtr.Zero, new[] { path }, permanent, false).GetAwaiter().GetResult())
                throw new OperationCanceledException();
        }
    }
}
