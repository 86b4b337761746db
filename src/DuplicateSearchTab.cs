using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace ExplorateurPlus
{
    // Onglet d'un volet dont le dossier courant sert de racine à la recherche.
    internal sealed class DuplicateTab
    {
        internal readonly FilePane Pane;
        internal readonly string Path;
        internal readonly string Side;
        private readonly string label;

        internal DuplicateTab(FilePane pane, string side, int index)
        {
            Pane = pane;
            Side = side;
            // Captured once: navigating the pane afterwards does not move the search root.
            Path = pane.CurrentPath;
            // The index is zero-based and shown from 1: index 0 yields side + " 1 · " + path.
            label = side + " " + (index + 1) + " · " + Path;
        }

        public override string ToString() { return label; }
    }

    internal sealed class DuplicateRow : INotifyPropertyChanged
    {
        internal readonly DuplicateTab Tab;
        internal readonly FileItem Item;
        internal readonly DuplicateOrigin Origin;
        private bool isChecked;
        private string measure;
        private DuplicateDisposition disposition;
        internal event Action<DuplicateRow> CheckChanged;
        public event PropertyChangedEventHandler PropertyChanged;
        public int Group { get; private set; }
        public string Name { get; private set; }
        public string Size { get; private set; }
        public string Path { get; private set; }
        public string Side { get; private set; }
        public bool Checked
        {
            get { return isChecked; }
            set
            {
                // No event on an unchanged value, so a CheckChanged handler that sets Checked
                // again cannot loop.
                if (value == isChecked) return;
                isChecked = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Checked"));
                // Raised after the binding is notified, and only on a real change.
                if (CheckChanged != null) CheckChanged(this);
            }
        }
        // Décision calculée (pas une édition utilisateur) : la case garde ce que dit l'utilisateur.
        public DuplicateDisposition Disposition
        {
            get { return disposition; }
            internal set
            {
                if (value == disposition) return;
                disposition = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Disposition"));
            }
        }
        // Mesure lue à la demande : informative, ne coche pas.
        public string Measure
        {
            get { return measure; }
            internal set
            {
                if (value == measure) return;
                measure = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Measure"));
            }
        }

        internal DuplicateRow(DuplicateFile file, int group, DuplicateTab first, DuplicateTab second)
        {
            Group = group; Item = file.Item; Origin = file.Origin;
            Name = file.Item.Name; Path = file.Item.FullPath; Size = Ui.FormatBytes(file.Item.Length);
            // A file seen from both roots belongs to the first tab; in a single-folder search
            // every file is First.
            Tab = (file.Origin & DuplicateOrigin.First) != 0 ? first : second;
            // Empty outside a comparison; "Both" only when the path was listed under both roots.
            Side = second == null ? "" : file.Origin == (DuplicateOrigin.First | DuplicateOrigin.Second) ? BackupUi.T("Les deux", "Both") : ReferenceEquals(Tab, first) ? BackupUi.T("Gauche", "Left") : BackupUi.T("Droite", "Right");
        }
    }

    internal sealed class DuplicateRemovalPlan
    {
        internal DuplicateRow[] Keep;
        internal DuplicateRow[] Remove;
        internal int WholeGroups;
    }

    // Résultat du classement : Selected = lignes à cocher ; Unresolved = groupes
    // laissés sans cocher (critère inapplicable au type, ou ex-æquo non départagable).
    internal sealed class DuplicateRanking
    {
        internal int Unresolved;
        internal readonly Dictionary<DuplicateRow, string> Measures = new Dictionary<DuplicateRow, string>();
        internal readonly HashSet<DuplicateRow> Selected = new HashSet<DuplicateRow>();
    }

    internal static class DuplicateSelection
    {
        // Choisit, dans chaque groupe de doublons, la ligne au score le plus élevé selon le
        // critère : la plus récente (date), le plus haut débit (audio/vidéo) ou la plus haute
        // résolution (image). Un groupe de type inadapté, avec une mesure illisible ou sans
        // gagnant unique reste non coché.
        internal static DuplicateRanking Rank(DuplicateRow[] rows, DuplicateCriterion rule, System.Threading.CancellationToken token)
        {
            var result = new DuplicateRanking();
            // Rows are ranked per Group number; rows of one group need not be adjacent.
            foreach (IGrouping<int, DuplicateRow> group in rows.GroupBy(row => row.Group))
            {
                token.ThrowIfCancellationRequested();
                if (rule != DuplicateCriterion.Date)
                {
                    string[] kinds = group.Select(row => MediaHints.Kind(row.Path)).Distinct().ToArray();
                    // Bitrate and resolution need one media kind across the group: all Musique or
                    // all Vidéo for bitrate, all Image for resolution. A mixed group is unresolved
                    // and gets no measures.
                    if (kinds.Length != 1 || (rule == DuplicateCriterion.Bitrate ? kinds[0] != "Musique" && kinds[0] != "Vidéo" : kinds[0] != "Image")) { result.Unresolved++; continue; }
                }
                DuplicateRow best = null;
                // Zero is a safe start because only positive scores compete.
                long bestScore = 0;
                bool tie = false, skip = false;
                foreach (DuplicateRow row in group)
                {
                    token.ThrowIfCancellationRequested();
                    string label;
                    long score = GetScore(row, rule, out label);
                    result.Measures[row] = label;
                    // One unreadable row leaves the whole group unchecked, but the loop goes on so
                    // every row still gets its measure.
                    if (score <= 0) { skip = true; continue; }
                    // A tie only counts against the current best: scores 5, 5, 7 pick the 7 with
                    // no tie, and so do 7, 5, 5.
                    if (best == null || score > bestScore) { best = row; bestScore = score; tie = false; }
                    else if (score == bestScore) tie = true;
                }
                if (best == null || tie || skip) { result.Unresolved++; continue; }
                result.Selected.Add(best);
            }
            return result;
        }

        private static long GetScore(DuplicateRow row, DuplicateCriterion rule, out string label)
        {
            label = "";
            if (rule == DuplicateCriterion.Date)
            {
                // MinValue means no known date, which leaves the group unresolved.
                if (row.Item.Modified == DateTime.MinValue) return 0;
                label = row.Item.Modified.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
                // Compared in UTC ticks, shown in the current culture.
                return row.Item.Modified.ToUniversalTime().Ticks;
            }
            // Media is read only from files still matching the scan, so a measure never describes
            // a changed file.
            if (!MatchesSnapshot(row)) return 0;
            if (rule == DuplicateCriterion.Bitrate)
            {
                string bitrate = NativeProperties.ReadColumns(row.Path, new[] { FileColumn.Find("Bitrate") }, false)["Bitrate"];
                long bits;
                // Bits per second: 320000 is shown as "320 kbit/s".
                if (!long.TryParse(bitrate, out bits) || bits <= 0) return 0;
                label = (bits / 1000d).ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + " kbit/s";
                return bits;
            }
            // Dimensions lues dans le fichier, sinon par la propriété Windows « l × L ».
            string text = ImageMetadata.Dimensions(row.Path);
            if (text.Length == 0) text = NativeProperties.ReadColumns(row.Path, new[] { FileColumn.Find("System.Image.Dimensions") })["System.Image.Dimensions"];
            // Direction marks and spaces are stripped from the ends; int.TryParse accepts the
            // spaces around "×", so "1920 × 1080" scores 2073600.
            string value = text.Trim(new[] { '\u200E', '\u200F', ' ' });
            string[] parts = value.Split(new[] { '×', 'x', 'X' });
            int width, height;
            if (parts.Length != 2 || !int.TryParse(parts[0], out width) || !int.TryParse(parts[1], out height) || width <= 0 || height <= 0) return 0;
            label = width + " × " + height;
            // Widened first: 50000 × 50000 overflows int.
            return ((long)width) * height;
        }

        // Une ligne est à supprimer quand son état coché diffère de l'option « cocher à conserver ».
        internal static DuplicateDisposition Disposition(bool isChecked, bool keep)
        {
            // Keep mode removes unchecked rows; delete mode removes checked ones.
            return isChecked != keep ? DuplicateDisposition.Remove : DuplicateDisposition.Keep;
        }

        // Calcule, sans rien modifier, les lignes à supprimer des groupes où une case est
        // cochée et, si les cases marquent les fichiers à garder, les lignes à conserver.
        internal static DuplicateRemovalPlan Plan(DuplicateRow[] rows, bool keep)
        {
            var remove = new List<DuplicateRow>();
            var safety = new List<DuplicateRow>();
            int whole = 0;
            foreach (IGrouping<int, DuplicateRow> group in rows.GroupBy(row => row.Group))
            {
                // A group with nothing checked is left alone, so keep mode never empties an
                // untouched group.
                if (!group.Any(row => row.Checked)) continue;
                DuplicateRow[] removed = group.Where(row => Disposition(row.Checked, keep) == DuplicateDisposition.Remove).ToArray();
                if (removed.Length == 0) continue;
                remove.AddRange(removed);
                // Only delete mode can reach this: in keep mode a group with a checked row always
                // keeps that row.
                if (removed.Length == group.Count()) whole++;
                // Kept copies are listed so Validate can confirm they still exist unchanged before
                // the others are deleted.
                if (keep) safety.AddRange(group.Where(row => row.Checked));
            }
            return new DuplicateRemovalPlan { Keep = safety.ToArray(), Remove = remove.ToArray(), WholeGroups = whole };
        }

        internal static void Validate(DuplicateRemovalPlan plan)
        {
            // Any removed or kept file that differs from the scan aborts the whole plan; the
            // message ends with its path.
            foreach (DuplicateRow row in plan.Remove.Concat(plan.Keep))
                if (!MatchesSnapshot(row)) throw new IOException(BackupUi.T("Fichier modifié ou inaccessible depuis la recherche. Relancez la recherche. ", "A file changed or became inaccessible after the scan. Run the scan again. ") + row.Path);
            FileDeletion.Validate(plan.Remove.Select(row => row.Path).ToArray(), true);
        }

        private static bool MatchesSnapshot(DuplicateRow row)
        {
            try
            {
                var current = new FileInfo(row.Path);
                if (!current.Exists || (current.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) return false;
                // Only IOException and UnauthorizedAccessException turn into false; anything else
                // propagates.
                CopyEngine.CheckNoLinks(row.Path);
                return current.Length == row.Item.Length && current.LastWriteTimeUtc == row.Item.Modified.ToUniversalTime()
                    && current.CreationTimeUtc == row.Item.Created.ToUniversalTime();
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        // Un fichier a disparu quand lui ou son dossier est introuvable ; un accès refusé
        // ou une autre erreur d'entrée/sortie ne compte pas comme une disparition.
        internal static bool IsMissing(string path)
        {
            try { File.GetAttributes(path); return false; }
            catch (FileNotFoundException) { return true; }
            catch (DirectoryNotFoundException) { return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        // Lignes restantes une fois les supprimées retirées : seuls les groupes encore en
        // doublon (et présents des deux côtés en comparaison d'onglets) sont gardés.
        internal static DuplicateRow[] Remaining(DuplicateRow[] rows, HashSet<DuplicateRow> removed, bool compareTabs)
        {
            return rows.Where(row => !removed.Contains(row))
                       .GroupBy(row => row.Group)
                       .Where(group => group.Count() > 1 && (!compareTabs || (group.Any(row => (row.Origin & DuplicateOrigin.First) != 0) && group.Any(row => (row.Origin & DuplicateOrigin.Second) != 0))))
                       .SelectMany(group => group).ToArray();
        }
    }
}
