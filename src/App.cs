using System;
using System.Threading.Tasks;

namespace ExplorateurPlus
{
    /// <summary>Work the program hands to the thread pool.</summary>
    internal static class App
    {
        /// <summary>Builds an object off the UI thread; the factory freezes what the UI will use.</summary>
        internal static Task<T> Create<T>(Func<T> factory) { return Task.Run(factory); }
    }
}
