/*
 * Runs the interactive session in the first free numbered slot and brings its window forward when
 * the slot's event is signalled. Run tries slots 1, 2, 3 and so on; a slot is taken by holding a
 * named mutex. While open runs, the slot also owns a named auto-reset event and a 4-byte shared
 * memory block holding the process id, which is reset to 0 once open returns. Listen waits on that
 * event on the thread pool and hands each signal to the UI dispatcher, which restores and
 * activates the last visible window.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace ExplorateurPlus
{
    internal static class InteractiveInstance
    {
        private const string SessionName = @"Local\BraviNix.Interactive";
        private const int RestoreWindow = 9;

        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);

        internal static void Run(Action<EventWaitHandle, int> open)
        {
            for (int number = 1; ; number++)
                if (TryRun(number, open))
                    return;
        }

        private static bool TryRun(int number, Action<EventWaitHandle, int> open)
        {
            // Slot 1 uses the plain name and later slots append their number, so slot 2 ends in
            // ".Interactive.2".
            string name = number == 1 ? SessionName : SessionName + "." + number;
            using (Mutex election = new Mutex(false, name + ".Mutex"))
            {
                bool acquired;
                // WaitOne(0) polls without blocking; an abandoned mutex, left by a process that
                // ended while holding it, is now owned by this thread, so the slot counts as free.
                try { acquired = election.WaitOne(0); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired)
                    return false;

                try
                {
                    using (EventWaitHandle activation = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Activate"))
                    using (System.IO.MemoryMappedFiles.MemoryMappedFile owner = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen(name + ".Owner", 4))
                    using (System.IO.MemoryMappedFiles.MemoryMappedViewAccessor view = owner.CreateViewAccessor(0, 4))
                    {
                        using (System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess())
                            view.Write(0, current.Id);
                        try
                        {
                            // open runs synchronously while the mutex is held, so the slot stays
                            // taken until it returns, and ReleaseMutex then runs on the same
                            // thread that acquired it.
                            open(activation, number);
                        }
                        finally
                        {
                            view.Write(0, 0);
                        }
                    }
                    return true;
                }
                finally { election.ReleaseMutex(); }
            }
        }

        internal static IDisposable Listen(Application app, EventWaitHandle activation)
        {
            // executeOnlyOnce is false, so the wait re-arms after every signal until the
            // registration is disposed.
            RegisteredWaitHandle registration = ThreadPool.RegisterWaitForSingleObject(activation, delegate(object state, bool timedOut)
            {
                // The callback runs on a pool thread, so the window work is queued to the
                // application's dispatcher.
                app.Dispatcher.BeginInvoke(new Action(delegate { Activate(app); }));
            }, null, Timeout.Infinite, false);
            return new ActivationRegistration(registration);
        }

        private static void Activate(Application app)
        {
            // With no visible window nothing happens.
            Window target = app.Windows.Cast<Window>().LastOrDefault(window => window.IsVisible);
            if (target == null)
                return;

            if (target.WindowState == WindowState.Minimized)
                ShowWindow(new WindowInteropHelper(target).Handle, RestoreWindow);
            target.Activate();
        }

        private sealed class ActivationRegistration : IDisposable
        {
            private readonly RegisteredWaitHandle registration;
            public ActivationRegistration(RegisteredWaitHandle value) { registration = value; }
            /// <summary>
            /// Stops further callbacks; null means no handle is signalled when unregistering
            /// finishes.
            /// </summary>
            public void Dispose() { registration.Unregister(null); }
        }
    }
}
