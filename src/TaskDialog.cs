namespace ExplorateurPlus
{
    /// <summary>
    /// Identifiers of the standard dialog buttons. The values are those Windows gives to IDOK,
    /// IDCANCEL and IDYES, so Convert.ToInt32 yields the id a task dialog reports.
    /// </summary>
    public enum ButtonType { Ok = 1, Cancel = 2, Yes = 6 }

    /// <summary>Standard buttons a task dialog would add after its own: its callers give all theirs.</summary>
    public enum TaskDialogCommonButtons { None }

    /// <summary>The main icon of a task dialog.</summary>
    public enum VistaTaskDialogIcon { None, Warning }

    /// <summary>A button of a task dialog: the id it reports and its caption.</summary>
    public sealed class TaskDialogButton
    {
        public int ButtonId { get; private set; }
        public string ButtonText { get; private set; }

        public TaskDialogButton(int buttonId, string buttonText)
        {
            ButtonId = buttonId;
            ButtonText = buttonText;
        }
    }

    /// <summary>What the user chose: the id of the button, Cancel when the dialog was closed.</summary>
    public sealed class TaskDialogResult
    {
        public int ButtonId { get; private set; }

        public TaskDialogResult(int buttonId) { ButtonId = buttonId; }
    }
}
