/*
 * Holds the batch text-editing options as plain settable properties with no logic, including the
 * saved window bounds and the numbering choice.
 */
namespace ExplorateurPlus
{
    public sealed class BatchTextSettings
    {
        public SavedWindowBounds Window { get; set; }
        public string Field { get; set; }
        public BatchNameNumbering Numbering { get; set; }
        /// <summary>
        /// Width, padding and remove counts are strings, kept as raw text with no validation here.
        /// </summary>
        public string NumberWidth { get; set; }
        public bool SetValue { get; set; }
        public string Value { get; set; }
        public int LetterCase { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        public string Padding { get; set; }
        public bool PadWithHash { get; set; }
        public string Find { get; set; }
        public string Replacement { get; set; }
        public bool IgnoreCase { get; set; }
        public string RemoveFirst { get; set; }
        public string RemoveLast { get; set; }
        public bool Recursive { get; set; }
        public string OldExtension { get; set; }
        public string NewExtension { get; set; }
        public bool LivePreview { get; set; }
        /// <summary>
        /// Nullable, so an unset value (null) stays distinct from an explicit false.
        /// </summary>
        public bool? ShowTooltips { get; set; }
    }
}
