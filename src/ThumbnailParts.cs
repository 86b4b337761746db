namespace ExplorateurPlus
{
    // The thumbnail service's parts that ThumbnailOptions.cs (and ThemeManager.cs for ImageUtils)
    // import with "using static". No line calls a member through these imports: the service's
    // work is done by ThumbnailService, ShellThumbnail, DocumentThumbnails, FolderIcon and
    // VideoThumbnailCache, so the classes declare nothing more than their names.
    internal static class ClipboardImage { }
    internal static class FileTypeIcons { }
    internal static class ImageUtils { }
    internal static class NativeIcons { }
    internal static class ThumbnailProvider { }
    internal static class ThumbnailStore { }
}
