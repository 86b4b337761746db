using System.ComponentModel;

namespace ExplorateurPlus
{
    public sealed partial class FileItem
    {
        int iconVersion;

        /// <summary>
        /// Raised after the item's kind or look changed, so that the icons bound to it are drawn
        /// again.
        /// </summary>
        public int IconVersion
        {
            get { return iconVersion; }
            set
            {
                iconVersion = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IconVersion"));
            }
        }
    }
}
