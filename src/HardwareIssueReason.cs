namespace ExplorateurPlus
{
    /// <summary>Why a hardware sensor reading failed; Unavailable covers every other failure.</summary>
    public enum HardwareIssueReason
    {
        Unavailable,
        AccessDenied,
        InvalidClass
    }
}
