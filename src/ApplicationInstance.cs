/*
 * Keeps one primary process per name with a named mutex and lets a later process wake it through a
 * named auto-reset event. The primary writes its process id into a 4-byte shared memory map. A
 * secondary reads that id to grant the primary foreground rights before signalling the event,
 * which the primary receives through Listen.
 */
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

namespace TabletBridge
{
    internal sealed class ApplicationInstance : IDisposable
    {
        private readonly Mutex mutex;
        private readonly EventWaitHandle activation;
        private readonly MemoryMappedFile owner;
        private RegisteredWaitHandle listener;
        private bool ownsMutex;
        private volatile bool disposed;

        public ApplicationInstance(string name)
        {
            mutex = new Mutex(false, name);
            try
            {
                // An abandoned mutex still passes ownership to this process, so a primary that
                // ended without releasing it does not block the next launch.
                try { ownsMutex = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { ownsMutex = true; }

                activation = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Activate");
                owner = MemoryMappedFile.CreateOrOpen(name + ".Owner", 4, MemoryMappedFileAccess.ReadWrite);
                if (ownsMutex)
                {
                    using (var accessor = owner.CreateViewAccessor(0, 4, MemoryMappedFileAccess.Write))
                        accessor.Write(0, Process.GetCurrentProcess().Id);
                }
            }
            catch
            {
                // Releases whatever was already created before rethrowing.
                Dispose();
                throw;
            }
        }

        public bool IsPrimary { get { return ownsMutex; } }

        public void ActivateExisting()
        {
            if (disposed || ownsMutex) return;
            using (var accessor = owner.CreateViewAccessor(0, 4, MemoryMappedFileAccess.Read))
            {
                var pid = accessor.ReadInt32(0);
                // Zero means the primary has not written its id yet, so only the event is
                // signalled.
                if (pid > 0) AllowSetForegroundWindow(unchecked((uint)pid));
            }
            activation.Set();
        }

        public void Listen(Action activate)
        {
            if (disposed) throw new ObjectDisposedException("ApplicationInstance");
            if (!ownsMutex || listener != null) throw new InvalidOperationException("Only the primary instance can listen once.");
            if (activate == null) throw new ArgumentNullException("activate");
            // The callback runs on a thread-pool thread, once per Set, for as long as the
            // registration lives.
            listener = ThreadPool.RegisterWaitForSingleObject(activation,
                delegate { if (!disposed) activate(); }, null, -1, false);
        }

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(uint processId);

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (listener != null) listener.Unregister(null);
            if (owner != null) owner.Dispose();
            if (activation != null) activation.Dispose();
            // ReleaseMutex has to be called on the thread that acquired the mutex, so Dispose
            // belongs on the constructing thread.
            if (ownsMutex)
            {
                ownsMutex = false;
                mutex.ReleaseMutex();
            }
            mutex.Dispose();
        }
    }
}
