// Stand-in for the framework's System.Runtime.WindowsRuntime (see the project file): the members
// that the program calls. WinRT does not run off Windows, so each one says so when it is called.
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    /// <summary>The WinRT size, as the framework projects it.</summary>
    public struct Size
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this global::Windows.Foundation.IAsyncAction source, CancellationToken cancellationToken = default(CancellationToken))
        { throw new PlatformNotSupportedException("WinRT"); }

        public static Task<TResult> AsTask<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source, CancellationToken cancellationToken = default(CancellationToken))
        { throw new PlatformNotSupportedException("WinRT"); }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this global::Windows.Storage.Streams.IInputStream windowsRuntimeStream)
        { throw new PlatformNotSupportedException("WinRT"); }
    }
}
