/*
 * Stores backup profiles, run reports and archived-version listings as XML under one root folder.
 * The catalog file holds every profile, plus each version root saved with a profile that keeps
 * versions. Catalog reads and updates run under a machine-wide named mutex derived from the root,
 * so several windows take turns updating it. Files are written to a uniquely named temporary file,
 * which then replaces the target or is moved onto it. Imported profiles pass through Portable and
 * get fresh ids, and the subfolder rules and row class decide and display which folders of a pair
 * are backed up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace ExplorateurPlus {
	/// <summary>
	/// Root object of profils.xml. Save only ever appends to VersionRoots and Delete leaves it
	/// alone, so Versions keeps listing roots of deleted profiles.
	/// </summary>
	public sealed class BackupCatalog {
		public List<BackupProfile> Profiles { get; set; }
		public List<string> VersionRoots { get; set; }
		public BackupCatalog() { Profiles = new List<BackupProfile>(); VersionRoots = new List<string>(); }
	}

	public sealed class BackupStore {
		public readonly string Root;
		public string FilePath { get { return Path.Combine(Root, "profils.xml"); } }
		public BackupStore(string root) { Root = BackupPaths.Normalize(root); }
		public static string DefaultRoot { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Donnees", "Sauvegardes"); } }

		public static string Serialize<T>(T data) {
			using (StringWriter w = new StringWriter()) { new XmlSerializer(typeof(T)).Serialize(w, data); return w.ToString(); }
		}
		/// <summary>
		/// The reader forbids DTDs, resolves no external entities and caps the document at
		/// 104,857,600 characters (100 × 1024 × 1024).
		/// </summary>
		public static T Deserialize<T>(string xml) {
			using (StringReader r = new StringReader(xml))
			using (System.Xml.XmlReader xr = System.Xml.XmlReader.Create(r, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 100L * 1024 * 1024 }))
				return (T)new XmlSerializer(typeof(T)).Deserialize(xr);
		}
		/// <summary>
		/// Deep copy by an XML round trip, so only members XmlSerializer handles survive.
		/// </summary>
		public static T Clone<T>(T value) { return Deserialize<T>(Serialize(value)); }
		internal static T Read<T>(string path) {
			// FileShare.Read | FileShare.Delete lets other readers open the file, and lets it be
			// deleted or renamed while it is being read.
			using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
			using (StreamReader r = new StreamReader(f)) return Deserialize<T>(r.ReadToEnd());
		}
		internal static void Write<T>(string path, T value) {
			// The temporary name sits next to the target and carries a GUID. CreateNew then fails
			// rather than reuse a file left by another writer.
			Directory.CreateDirectory(Path.GetDirectoryName(path)); CopyEngine.CheckNoLinks(path); string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try {
				// Flush(true) pushes the data to disk before the swap, so the target never points
				// at unwritten content.
				using (FileStream f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { new XmlSerializer(typeof(T)).Serialize(f, value); f.Flush(true); }
				// Replace needs an existing target and Move needs none. The finally block removes
				// the temporary file if either step fails.
				if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
			} finally { if (File.Exists(temp)) File.Delete(temp); }
		}
		private T Locked<T>(Func<T> work) {
			// The Global\ prefix shares the lock across sessions. Upper-casing makes roots that
			// differ only by case hash to the same name.
			string channel = "Global\\BraviNix_BackupCatalog_" + BackupPaths.HashText(Root.ToUpperInvariant());
			using (Mutex m = new Mutex(false, channel)) {
				// An abandoned mutex still passes ownership to this thread, so it counts as taken.
				// A wait past 15 seconds throws, and ReleaseMutex runs only when the mutex is
				// held.
				bool taken = false; try { try { taken = m.WaitOne(TimeSpan.FromSeconds(15)); } catch (AbandonedMutexException) { taken = true; } if (!taken) throw new IOException("Les profils sont utilisés par une autre fenêtre. Réessayez."); return work(); } finally { if (taken) m.ReleaseMutex(); }
			}
		}

		/// <summary>
		/// A missing catalog file yields an empty catalog rather than an error.
		/// </summary>
		public BackupCatalog Catalog() { return Locked(delegate() { return File.Exists(FilePath) ? Read<BackupCatalog>(FilePath) : new BackupCatalog(); }); }
		/// <summary>
		/// Returns null for an unknown id; SingleOrDefault throws if two profiles share it.
		/// </summary>
		public BackupProfile Get(string id) { return Catalog().Profiles.SingleOrDefault(delegate(BackupProfile p) { return p.Id == id; }); }
		public void Save(BackupProfile profile) {
			// Cloning keeps the caller's object untouched by Validate and by later changes inside
			// the lock.
			profile = Clone(profile); profile.Validate();
			Locked<int>(delegate() {
				// The catalog is re-read inside the lock so that a concurrent save from another
				// window is not overwritten.
				BackupCatalog c = File.Exists(FilePath) ? Read<BackupCatalog>(FilePath) : new BackupCatalog();
				// Names must be unique without regard to case. A profile keeping its own id may
				// keep its own name.
				if (c.Profiles.Any(delegate(BackupProfile p) { return p.Id != profile.Id && p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase); })) throw new ArgumentException("Un profil porte déjà ce nom.");
				if (profile.Pairs.Any(delegate(BackupPair p) { return BackupPaths.Overlaps(p.Source, Root) || BackupPaths.Overlaps(p.Destination, Root); }) || (profile.KeepVersions && BackupPaths.Overlaps(profile.VersionRoot, Root))) throw new ArgumentException("Les données internes du planificateur doivent être séparées des dossiers sauvegardés.");
				// Replacement by id: the old entry is dropped and the new one appended, so an
				// edited profile moves to the end of the list.
				c.Profiles.RemoveAll(delegate(BackupProfile p) { return p.Id == profile.Id; }); c.Profiles.Add(profile);
				if (profile.KeepVersions && !c.VersionRoots.Contains(profile.VersionRoot, StringComparer.OrdinalIgnoreCase)) c.VersionRoots.Add(profile.VersionRoot);
				Write(FilePath, c); return 0;
			});
		}
		public void Delete(string id) { Locked<int>(delegate() { BackupCatalog c = Read<BackupCatalog>(FilePath); c.Profiles.RemoveAll(delegate(BackupProfile p) { return p.Id == id; }); Write(FilePath, c); return 0; }); }
		public string UniqueName(string stem) {
			// With "Docs" and "Docs (2)" taken, the loop tries "Docs (2)" and then returns "Docs
			// (3)".
			string[] existing = Catalog().Profiles.Select(delegate(BackupProfile p) { return p.Name; }).ToArray(); string candidate = stem; int counter = 2;
			while (existing.Contains(candidate, StringComparer.OrdinalIgnoreCase)) candidate = stem + " (" + counter++ + ")";
			return candidate;
		}
		public static BackupProfile Portable(BackupProfile original) {
			// Clears the machine-specific schedule fields and the validation flag, so a copy
			// neither runs nor counts as checked where it is loaded.
			BackupProfile p = Clone(original); p.Schedule.Enabled = false; p.Schedule.Machine = p.Schedule.Account = p.Schedule.Executable = ""; p.Schedule.ClosedSession = false; p.Validated = false; return p;
		}
		public void Import(string path) {
			// New profile and pair ids keep Save's remove-by-id from replacing an existing profile
			// that carries the imported id.
			BackupProfile p = Portable(Read<BackupProfile>(path)); p.Id = Guid.NewGuid().ToString("N"); p.Name = UniqueName(p.Name);
			foreach (BackupPair pair in p.Pairs) pair.Id = Guid.NewGuid().ToString("N"); Save(p);
		}
		public string ErrorLogPath(string reportId) {
			// Only the 32-hex-digit "N" form passes, so the id can hold no path separator.
			Guid parsed; if (!Guid.TryParseExact(reportId, "N", out parsed)) throw new ArgumentException("Identifiant du bilan invalide.");
			return Path.Combine(Root, "Bilans", parsed.ToString("N") + "-erreurs.log");
		}
		public static string ErrorLogText(BackupReport report) {
			// The text has a header line, a summary line and a blank line. Each error follows as a
			// block of its non-blank fields, with blocks separated by blank lines.
			IEnumerable<BackupReportLine> errors = report.Lines.Where(delegate(BackupReportLine l) { return l.Outcome == "Error"; });
			return report.ProfileName + " · " + report.DateText + " · " + report.StateText + Environment.NewLine + report.Summary + " · Durée : " + report.DurationText + Environment.NewLine + Environment.NewLine +
				String.Join(Environment.NewLine + Environment.NewLine, errors.Select(delegate(BackupReportLine line) { return String.Join(Environment.NewLine, new string[] { line.Relative, line.Source, line.Destination, line.Message }.Where(delegate(string s) { return !String.IsNullOrWhiteSpace(s); })); }));
		}
		public void SaveReport(BackupReport report) {
			// ErrorLogPath runs first so that an invalid id throws before any file is written.
			// Write has also created the Bilans folder by the time the log is written.
			string error = ErrorLogPath(report.Id); Write(Path.Combine(Root, "Bilans", report.Id + ".xml"), report);
			if (!report.Lines.Any(delegate(BackupReportLine l) { return l.Outcome == "Error"; })) return;
			// Failures writing the log are ignored; the XML report is already saved.
			try { CopyEngine.CheckNoLinks(error); File.WriteAllText(error, ErrorLogText(report), Encoding.UTF8); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		}
		public BackupReport[] Reports(string profileId = null) {
			string d = Path.Combine(Root, "Bilans"); if (!Directory.Exists(d)) return new BackupReport[0]; List<BackupReport> r = new List<BackupReport>();
			// The "*.xml" pattern skips the -erreurs.log files. A null profileId keeps every
			// report.
			foreach (string f in Directory.GetFiles(d, "*.xml")) { BackupReport rep = Read<BackupReport>(f); if (profileId == null || rep.ProfileId == profileId) r.Add(rep); }
			return r.OrderByDescending(delegate(BackupReport x) { return x.StartedUtc; }).ToArray();
		}
		public BackupVersion[] Versions() {
			List<BackupVersion> all = new List<BackupVersion>();
			foreach (string root in Catalog().VersionRoots.Distinct(StringComparer.OrdinalIgnoreCase)) {
				// Roots that no longer exist are skipped.
				if (!Directory.Exists(root)) continue; CopyEngine.CheckNoLinks(root);
				// A folder without version.xml is skipped, but a version that fails
				// ValidateVersion aborts the whole listing.
				foreach (string child in Directory.GetDirectories(root, "rbdb-version-*", SearchOption.TopDirectoryOnly)) { CopyEngine.CheckNoLinks(child); string file = Path.Combine(child, "version.xml"); if (!File.Exists(file)) continue; BackupVersion v = Read<BackupVersion>(file); ValidateVersion(root, v); all.Add(v); }
			}
			return all.OrderByDescending(delegate(BackupVersion v) { return v.ArchivedUtc; }).ToArray();
		}
		internal static string VersionFolder(string root,string id) {
			Guid g;
			if(!Guid.TryParseExact(id,"N",out g)) throw new IOException("Identifiant de version invalide.");
			return BackupPaths.Join(root,"rbdb-version-"+id);
		}
		internal static void ValidateVersion(string root,BackupVersion v) {
			string folder=VersionFolder(root,v.Id);
			// The payload must be exactly contenu.bin inside the version's own folder, compared
			// without case.
			if(!BackupPaths.Normalize(v.Payload).Equals(Path.Combine(folder,"contenu.bin"),StringComparison.OrdinalIgnoreCase)) throw new IOException("Une version référence un fichier hors de son archive.");
			CopyEngine.CheckNoLinks(v.Payload);
		}
	}

	/// <summary>Subfolder selection rules of a backup pair. The longest matching
	/// rule wins, except that at equal length an exclusion overrides an inclusion.</summary>
	public static class BackupSubfolderRules {
		/// <summary>
		/// inc and exc are the lengths of the longest rules p with Within(relative, p), or -1 when
		/// none match. For example, inc 1 against exc 3 gives false. A folder with no matching
		/// inclusion is never selected.
		/// </summary>
		public static bool Selected(BackupPair pair,string relative){
			if(!pair.CustomSubfolders||String.IsNullOrEmpty(relative)) return true;
			int inc=pair.IncludedSubfolders.Where(delegate(string p){return BackupPaths.Within(relative,p);}).Select(delegate(string p){return p.Length;}).DefaultIfEmpty(-1).Max();
			int exc=pair.ExcludedSubfolders.Where(delegate(string p){return BackupPaths.Within(relative,p);}).Select(delegate(string p){return p.Length;}).DefaultIfEmpty(-1).Max();
			return inc>=0 && inc>exc;
		}
		public static bool Traverse(BackupPair pair,string relative){
			// An unselected folder is still walked when some inclusion p satisfies Within(p,
			// relative), so selected folders beneath it are reached.
			return Selected(pair,relative)||pair.IncludedSubfolders.Any(delegate(string p){return BackupPaths.Within(p,relative);});
		}
		/// <summary>
		/// Rules p with Within(p, relative) are dropped before the single new rule is added, and
		/// custom mode is switched on.
		/// </summary>
		public static void Set(BackupPair pair,string relative,bool include){
			pair.IncludedSubfolders.RemoveAll(delegate(string p){return BackupPaths.Within(p,relative);});
			pair.ExcludedSubfolders.RemoveAll(delegate(string p){return BackupPaths.Within(p,relative);});
			if(include) pair.IncludedSubfolders.Add(relative); else pair.ExcludedSubfolders.Add(relative);
			pair.CustomSubfolders=true;
		}
		/// <summary>Returns relative paths below <paramref name="root"/>, without
		/// following reparse points.</summary>
		public static string[] Read(string root,CancellationToken token){
			// Depth-first walk using an explicit stack. Cancellation is checked for each folder
			// and each child. The result is sorted with current-culture, case-insensitive
			// ordering.
			root=BackupPaths.Normalize(root); if(!Directory.Exists(root)) throw new DirectoryNotFoundException(root); CopyEngine.CheckNoLinks(root);
			List<string> found=new List<string>(); Stack<string> pending=new Stack<string>(); pending.Push(root);
			while(pending.Count>0){
				token.ThrowIfCancellationRequested(); string dir=pending.Pop(); CopyEngine.CheckNoLinks(dir);
				foreach(string sub in Directory.GetDirectories(dir)){
					token.ThrowIfCancellationRequested();
					if((File.GetAttributes(sub)&FileAttributes.ReparsePoint)!=0) continue;
					found.Add(BackupPaths.Relative(sub,root)); pending.Push(sub);
				}
			}
			return found.OrderBy(delegate(string p){return p;},StringComparer.CurrentCultureIgnoreCase).ToArray();
		}
	}
	public sealed class BackupSubfolderRow:System.ComponentModel.INotifyPropertyChanged {
		private bool selected;
		public string Relative{get;set;}
		/// <summary>
		/// Indents three spaces per backslash, so "A\B" gets three spaces.
		/// </summary>
		public string Display{get{return new string(' ',Relative.Count(delegate(char c){return c=='\\';})*3)+Relative;}}
		public Action<bool> Changed;
		/// <summary>
		/// Setting the same value does nothing. Otherwise Changed runs before PropertyChanged.
		/// </summary>
		public bool Selected{get{return selected;}set{if(selected==value)return;selected=value;if(Changed!=null)Changed(value);Notify();}}
		/// <summary>
		/// Updates the value without calling Changed, but still raises PropertyChanged even when
		/// the value is unchanged.
		/// </summary>
		public void SetSilently(bool value){selected=value;Notify();}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		private void Notify(){if(PropertyChanged!=null)PropertyChanged(this,new System.ComponentModel.PropertyChangedEventArgs("Selected"));}
	}
}
