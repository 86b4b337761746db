namespace ExplorateurPlus
{
    public sealed partial class FileItem
    {
        int iconVersion;

        /// <summary>
        /// Bumped after the item’s kind or look changed: every binding to the item reads it again
        /// (NotifyFileChanged), since IsDirectory tells no change of its own.
        /// </summary>
        public int IconVersion
        {
            get { return iconVersion; }
            set
            {
                iconVersion = value;
                NotifyFileChanged();
            }
        }
    }
}
