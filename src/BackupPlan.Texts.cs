/*
 * Adds display texts for the comparison page. Entry sizes come from the stamps seen at comparison
 * time, and the plan summary counts entries by action.
 */
using System.Linq;

namespace ExplorateurPlus
{
    // Texts of the comparison page that show sizes, apart so that the plan itself needs no window code.
    public sealed partial class BackupEntry
    {
        public string SizeText
        {
            get
            {
                // The source stamp wins, and the destination stamp stands in for deletions where
                // no source file exists.
                BackupStamp stamp = BeforeSource ?? BeforeDestination;
                return stamp == null ? "" : Ui.FormatBytes(stamp.Length);
            }
        }
    }

    public sealed partial class BackupPlan
    {
        public string Summary
        {
            get
            {
                // The deletion count adds file deletes to folder deletions. The bytes cover only
                // new and replaced entries.
                return string.Format(BackupUi.T("{0} nouveaux, {1} remplacés ({2}) · {3} suppressions · {4} inchangés · {5} exclus", "{0} new, {1} replaced ({2}) · {3} deletions · {4} unchanged · {5} excluded"),
                    Entries.Count(e => e.Action == BackupAction.New), Entries.Count(e => e.Action == BackupAction.Replace), Ui.FormatBytes(Bytes),
                    Deletes + Entries.Count(e => e.Action == BackupAction.DeleteDirectory), Entries.Count(e => e.Action == BackupAction.Unchanged), Entries.Count(e => e.Action == BackupAction.Excluded));
            }
        }
    }
}
