using System.Windows;

namespace ExplorateurPlus
{
    public static partial class FileDropRules
    {
        /// <summary>Whether these sources may be dropped into the destination at all, by copy or by move.</summary>
        public static bool Allowed(string[] sources, string destination)
        {
            return Effect(sources, destination, DragDropKeyStates.None, DragDropEffects.Copy | DragDropEffects.Move) != DragDropEffects.None;
        }
    }
}
