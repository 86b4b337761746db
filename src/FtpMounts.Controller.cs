using System;
using System.Collections.Generic;

namespace ExplorateurPlus
{
    internal sealed partial class FtpMounts
    {
        /// <summary>Whether the drive is still mounted and its letter shown by Windows.</summary>
        internal bool Shows(FtpDrive drive) { return drive != null && !drive.Stopped && drive.LetterPresent; }

        /// <summary>
        /// After a move that touched a remote path, the mount forgets its cached listing of the
        /// folder holding that path, so the moved item shows under its new name and place.
        /// </summary>
        internal void RenameFavoriteTarget(FtpDrive drive, string remote)
        {
            if (!Shows(drive) || string.IsNullOrEmpty(remote)) return;
            drive.ForgetFolderOf(remote);
        }
    }

    internal sealed partial class FtpDrive
    {
        /// <summary>The local roots under which this drive's files appear.</summary>
        internal string[] Paths { get { return new[] { Letter + "\\" }; } }

        internal void ForgetFolderOf(string remote)
        {
            string trimmed = remote.TrimEnd('/');
            int slash = trimmed.LastIndexOf('/');
            string folder = slash <= 0 ? "" : trimmed.Substring(1, slash - 1);
            Request("vfs/forget", new Dictionary<string, object> { { "fs", this.remote }, { "dir", folder } });
        }
    }
}
