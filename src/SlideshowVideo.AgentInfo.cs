/*
 * Holds what a render agent reports about itself and builds its one-line description: machine,
 * address, cores lent, program version and Blender version, then a warning when its version
 * differs from this PC's and a marker when it is this computer.
 */
using System;
using System.Globalization;

namespace ExplorateurPlus
{
    internal static partial class SlideshowVideo
    {
        /// <summary>What an agent says about itself: which version it runs, which Blender it was given and what it
        /// may lend to a rendering.</summary>
        internal sealed class AgentInfo
        {
            internal string Machine, Version, Address, Blender;
            internal int Cores, Slots;

            internal bool SameVersion { get { return Version == ApplicationVersion.Current; } }
            /// <summary>
            /// Machine names are compared without regard to case, so "pc-salon" matches "PC-SALON".
            /// </summary>
            internal bool IsThisComputer { get { return string.Equals(Machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase); } }

            internal string Summary()
            {
                // The Blender part is left out only when Blender is null; an empty string still
                // adds " · Blender ".
                string text = Machine + " (" + Address + ") · " + string.Format(CultureInfo.CurrentCulture, T("{0} cœurs prêtés", "{0} cores lent"), Slots) +
                              " · Browser++ " + Version + (Blender != null ? " · Blender " + Blender : "");
                if (!SameVersion)
                    text += " · " + string.Format(T("version différente de ce PC ({0}) : installez la même", "different version from this PC ({0}): install the same"), ApplicationVersion.Current);
                if (IsThisComputer)
                    text += T(" · ce PC", " · this PC");
                return text;
            }
        }
    }
}
