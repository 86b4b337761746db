/*
 * Keeps named slideshow profiles in one XML file inside a given directory, shared between windows
 * and processes through a named system mutex. Every operation goes through Access, which takes the
 * mutex, loads the list, runs the operation and releases the mutex. If the file does not exist
 * yet, the list is first built from older preference files. Save, Delete and Rename treat each
 * profile's SavedAtUtc as a version stamp: they refuse to act when the stored copy has changed
 * since the caller read it, and they write the whole list back after any change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Shell;
using System.Device.Location;
using System.Web;
using System.Web.Script.Serialization;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ExplorateurPlus
{
    sealed class SlideshowProfileStore
    {
        readonly string directory;
        readonly string path;
        readonly string mutexName;
        static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;

        internal SlideshowProfileStore(string directory)
        {
            this.directory = Path.GetFullPath(directory);
            path = Path.Combine(this.directory, "profils-diaporama.xml");
            // The hash is taken of the upper-cased full path, so spellings of the same path that
            // differ only in case share one mutex. The Global prefix makes that mutex visible
            // across sessions.
            mutexName = @"Global\BraviNix_SlideshowProfiles_" + BackupPaths.HashText(path.ToUpperInvariant());
        }
        internal List<SlideshowProfile> Read()
        {
            return Access(profiles => profiles);
        }
        internal static SlideshowProfile Find(IEnumerable<SlideshowProfile> profiles, string name)
        {
            return profiles.FirstOrDefault(profile => Names.Equals(profile.Name, name));
        }
        internal bool Save(SlideshowProfile profile, SlideshowProfile previous)
        {
            return Access(profiles =>
            {
                var existing = Find(profiles, profile.Name);
                // A new name succeeds only when both existing and previous are null. An overwrite
                // succeeds only when both are present with equal stamps. Existing without previous
                // means the name is already taken; previous without existing means the profile was
                // removed or renamed. Both cases return false.
                if ((existing != null || previous != null) &&
                    (existing == null || previous == null ||
                     existing.SavedAtUtc != previous.SavedAtUtc))
                    return false;
                // The caller's object receives the new stamp, which becomes the version the next
                // Save, Delete or Rename must match.
                profile.SavedAtUtc = DateTime.UtcNow;
                if (existing != null) profiles.Remove(existing);
                profiles.Add(profile);
                BackupStore.Write(path, profiles);
                return true;
            });
        }
        internal bool Delete(SlideshowProfile profile)
        {
            return Access(profiles =>
            {
                var existing = Find(profiles, profile.Name);
                if (existing == null || existing.SavedAtUtc != profile.SavedAtUtc) return false;
                profiles.Remove(existing);
                BackupStore.Write(path, profiles);
                return true;
            });
        }
        /// <summary>
        /// Returns false when the profile is missing or stale, null when another profile already
        /// holds newName, and true on success. The ReferenceEquals check allows a rename that only
        /// changes letter case.
        /// </summary>
        internal bool? Rename(SlideshowProfile profile, string newName)
        {
            return Access<bool?>(profiles =>
            {
                var existing = Find(profiles, profile.Name);
                if (existing == null || existing.SavedAtUtc != profile.SavedAtUtc) return false;
                var conflict = Find(profiles, newName);
                if (conflict != null && !ReferenceEquals(conflict, existing)) return null;
                existing.Name = newName;
                BackupStore.Write(path, profiles);
                return true;
            });
        }
        T Access<T>(Func<List<SlideshowProfile>, T> action)
        {
            using (var mutex = new Mutex(false, mutexName))
            {
                bool owned;
                // Waits at most five seconds. An abandoned mutex means the previous owner exited
                // without releasing it; ownership still passes to this thread, so work continues.
                try { owned = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) throw new IOException(BackupUi.T(
                    "Les profils sont utilisés par une autre fenêtre.",
                    "The profiles are in use by another window."));
                try
                {
                    // The legacy import also writes the file, so it runs only while the file is
                    // absent.
                    var profiles = File.Exists(path)
                        ? BackupStore.Read<List<SlideshowProfile>>(path)
                        : ImportLegacy();
                    return action(profiles);
                }
                finally { mutex.ReleaseMutex(); }
            }
        }
        List<SlideshowProfile> ImportLegacy()
        {
            var result = new List<SlideshowProfile>();
            if (Directory.Exists(directory))
            {
                // The main preferences file comes first, then the instance files sorted by name;
                // this order decides which copy keeps the original name.
                var archives = new[] { Path.Combine(directory, "preferences.xml") }
                    .Concat(Directory.GetFiles(directory, "preferences-instance-*.xml")
                        .OrderBy(file => file, Names))
                    .Where(File.Exists)
                    .SelectMany(file => new LocalStore(file).Read().SlideshowProfiles ??
                                        new List<SlideshowProfile>())
                    .Where(profile => profile != null && !string.IsNullOrWhiteSpace(profile.Name))
                    .ToArray();
                var names = new HashSet<string>(archives.Select(profile => profile.Name), Names);
                foreach (var group in archives.GroupBy(profile => profile.Name, Names))
                {
                    var payloads = new HashSet<string>(StringComparer.Ordinal);
                    int index = 2;
                    foreach (var candidate in group)
                    {
                        // Copies with identical serialized content are dropped. Each further
                        // distinct copy is renamed with a counter that skips any name in use. For
                        // example, with two different "Soir" profiles and an existing "Soir (2)",
                        // the second becomes "Soir (3)".
                        if (!payloads.Add(BackupStore.Serialize(candidate))) continue;
                        if (payloads.Count > 1)
                        {
                            string name;
                            do { name = group.Key + " (" + index++ + ")"; } while (!names.Add(name));
                            candidate.Name = name;
                        }
                        result.Add(candidate);
                    }
                }
            }
            // Even an empty result is written, creating the file so later calls read it instead of
            // importing again.
            BackupStore.Write(path, result);
            return result;
        }
    }
}
