using System;

namespace ExplorateurPlus
{
    /// <summary>
    /// Identifiers of the standard dialog buttons. The values are those Windows gives to IDOK,
    /// IDCANCEL, IDYES and IDNO, so Convert.ToInt32 yields the id a task dialog reports.
    /// </summary>
    public enum ButtonType { Ok = 1, Cancel = 2, Yes = 6, No = 7 }

    /// <summary>Standard buttons a task dialog adds after its own buttons.</summary>
    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8 }

    /// <summary>The main icon of a task dialog.</summary>
    public enum VistaTaskDialogIcon { None, Information, Warning, Error, Shield }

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
