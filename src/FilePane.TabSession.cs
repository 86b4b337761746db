using System.Windows.Controls;

namespace ExplorateurPlus
{
    public partial class FilePane
    {
        /// <summary>
        /// The tab's state for the next start: its folder, selection, scroll and search. While a
        /// saved session is still being reopened the pane does not show it yet, so that session is
        /// kept as it was, under the tab's current name.
        /// </summary>
        internal TabSessionSettings CaptureTabSession(string name)
        {
            TabSessionSettings opening = openingSession;
            if (opening != null)
                return new TabSessionSettings
                {
                    Name = name, Locked = opening.Locked, CurrentFolder = opening.CurrentFolder,
                    SelectedPaths = opening.SelectedPaths, HorizontalOffset = opening.HorizontalOffset,
                    VerticalOffset = opening.VerticalOffset, SearchQuery = opening.SearchQuery,
                    SearchExcludesMatches = opening.SearchExcludesMatches
                };
            ScrollViewer scroll = Descendant<ScrollViewer>(Files);
            return new TabSessionSettings
            {
                Name = name,
                Locked = LockedPath != null,
                CurrentFolder = CurrentPath ?? RequestedPath,
                SelectedPaths = SelectedPaths(),
                HorizontalOffset = scroll == null ? 0 : scroll.HorizontalOffset,
                VerticalOffset = scroll == null ? 0 : scroll.VerticalOffset,
                SearchQuery = searching ? activeQuery : null,
                SearchExcludesMatches = searching && searchExcludesMatches
            };
        }

        /// <summary>Reopens a tab from its saved session (TabbedPane's restore at start).</summary>
        internal void RestoreTabSession(string path, TabSessionSettings settings)
        {
            ReopenAsync(path, settings);
        }
    }
}
