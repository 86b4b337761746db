namespace ExplorateurPlus
{
    /// <summary>Hourly chime, in the order of the preferences list.</summary>
    public enum ClockChime
    {
        Silent,
        Cuckoo,
        Bell
    }

    /// <summary>Voice that speaks the time, in the order of the preferences list.</summary>
    public enum ClockVoice
    {
        Female,
        Male
    }
}
