/*
 * Captures the selected screen on one background thread, Fps times a second, scales it to at most
 * MaxWidth pixels wide and encodes it as JPEG at Quality. Each run first tries the DXGI desktop
 * duplication of the screen; where that cannot be opened, as on systems without dxgi, the screen
 * is copied with Graphics.CopyFromScreen instead. A frame is published only when its pixels differ
 * from the last published one, or again when nothing has changed for two seconds, under a sequence
 * number that only grows for the life of the engine, and WaitForFrame lets the server's long poll
 * sleep until the next one. Input turns a tablet tap or scroll at a fraction of the selected screen
 * into mouse events through SendInput.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PrilaTec.Streaming;

namespace TabletBridge
{
    /// <summary>
    /// One published JPEG frame; never changed after it is published.
    /// </summary>
    internal sealed class CaptureFrame
    {
        public long Sequence;
        public int Width, Height;
        /// <summary>
        /// Milliseconds spent reading, scaling and encoding this frame.
        /// </summary>
        public double CaptureMs;
        /// <summary>
        /// Stopwatch.GetTimestamp() at the moment of publishing.
        /// </summary>
        public long PublishedAt;
        public byte[] Bytes;
    }

    /// <summary>
    /// Settings may be changed from the UI thread while the capture thread runs; each tick reads
    /// them again. Latest, the sequence and the run state are guarded by gate, which is also the
    /// monitor WaitForFrame sleeps on.
    /// </summary>
    internal sealed class CaptureEngine
    {
        private readonly object gate = new object();
        private volatile int fps = 15, quality = 75, maxWidth = 1600;
        private volatile string device;
        private volatile string error = "";
        private volatile bool running;
        private CaptureFrame latest;
        private long sequence;
        /// <summary>
        /// Incremented by Start and Stop, so a loop from an earlier run can never publish.
        /// </summary>
        private volatile int generation;
        private Thread thread;

        public int Fps { get { return fps; } set { fps = Math.Max(1, Math.Min(60, value)); } }
        /// <summary>
        /// JPEG quality, kept within 1–100 because the settings dialog's TrackBar takes it as is.
        /// </summary>
        public int Quality { get { return quality; } set { quality = Math.Max(1, Math.Min(100, value)); } }
        public int MaxWidth { get { return maxWidth; } set { maxWidth = Math.Max(1, value); } }
        public bool Running { get { return running; } }
        /// <summary>
        /// Why the last capture attempt failed, or an empty string while frames are coming.
        /// </summary>
        public string Error { get { return error; } }
        /// <summary>
        /// Size and device name of the selected screen for the JSON replies, or null when no
        /// selected screen exists.
        /// </summary>
        public object ScreenInfo
        {
            get
            {
                Screen screen = Find(device);
                return screen == null ? null : new { width = screen.Bounds.Width, height = screen.Bounds.Height, device = screen.DeviceName };
            }
        }
        /// <summary>
        /// Newest frame of the current run, or null before the first one and after Stop.
        /// </summary>
        public CaptureFrame Latest { get { lock (gate) return latest; } }

        /// <summary>
        /// Blocks until a frame newer than after is published or the time is up; true when one
        /// was.
        /// </summary>
        public bool WaitForFrame(long after, int milliseconds)
        {
            var clock = Stopwatch.StartNew();
            lock (gate)
            {
                while (latest == null || latest.Sequence <= after)
                {
                    int left = milliseconds - (int)clock.ElapsedMilliseconds;
                    if (left <= 0) return false;
                    Monitor.Wait(gate, left);
                }
                return true;
            }
        }

        /// <summary>
        /// Takes the GDI device name Screen.DeviceName reports; a running capture switches to it
        /// on its next tick.
        /// </summary>
        public void SelectScreen(string deviceName) { device = deviceName; }

        /// <summary>
        /// Does nothing while already running.
        /// </summary>
        public void Start()
        {
            lock (gate)
            {
                if (running) return;
                running = true; error = "";
                int id = ++generation;
                thread = new Thread(delegate () { Loop(id); }) { IsBackground = true, Name = "TabletBridge capture" };
                thread.Start();
            }
        }

        /// <summary>
        /// Drops the last frame too, so a later viewer is never shown a picture from an earlier
        /// session, and waits briefly for the thread so its duplication is released before a new
        /// run opens another.
        /// </summary>
        public void Stop()
        {
            Thread old;
            lock (gate)
            {
                if (!running) return;
                running = false; ++generation; latest = null;
                old = thread; thread = null;
                Monitor.PulseAll(gate);
            }
            if (old != Thread.CurrentThread) old.Join(2000);
        }

        /// <summary>
        /// x and y are fractions 0–1 of the selected screen. A click moves the pointer there and
        /// presses the left button; a scroll moves it there and turns the wheel by delta (positive
        /// away from the user, as Windows counts it).
        /// </summary>
        public void Input(string kind, double x, double y, int delta)
        {
            Screen screen = Find(device);
            if (screen == null) throw new InvalidOperationException("캡처할 화면이 선택되지 않았습니다.");
            Rectangle bounds = screen.Bounds, desktop = SystemInformation.VirtualScreen;
            int px = bounds.Left + (int)Math.Round(x * (bounds.Width - 1)), py = bounds.Top + (int)Math.Round(y * (bounds.Height - 1));
            // Absolute coordinates with VIRTUALDESK run 0–65535 across the whole virtual desktop,
            // so screens left of or above the primary one are reached too.
            var move = Mouse(MoveFlags, 0,
                (int)Math.Round((px - desktop.Left) * 65535.0 / Math.Max(1, desktop.Width - 1)),
                (int)Math.Round((py - desktop.Top) * 65535.0 / Math.Max(1, desktop.Height - 1)));
            NativeInput[] events = kind == "scroll"
                ? new[] { move, Mouse(WheelFlag, delta, 0, 0) }
                : new[] { move, Mouse(LeftDown, 0, 0, 0), Mouse(LeftUp, 0, 0, 0) };
            SendInput((uint)events.Length, events, Marshal.SizeOf(typeof(NativeInput)));
        }

        private static Screen Find(string name)
        {
            return string.IsNullOrEmpty(name) ? null : Screen.AllScreens.FirstOrDefault(s => string.Equals(s.DeviceName, name, StringComparison.OrdinalIgnoreCase));
        }

        private bool Current(int id) { return running && generation == id; }

        private void Loop(int id)
        {
            DesktopDuplication duplication = null;
            // Name and size the duplication was opened for; it is tried again only when these
            // change or a read fails, so a system without it falls back once and stays there.
            string opened = null;
            Bitmap copy = null, scaled = null;
            byte[] previous = null; int previousQuality = 0;
            try
            {
                while (Current(id))
                {
                    var clock = Stopwatch.StartNew();
                    try
                    {
                        string name = device;
                        Screen screen = Find(name);
                        if (screen == null) throw new InvalidOperationException("선택한 PC 화면을 찾지 못했습니다.");
                        Rectangle bounds = screen.Bounds;
                        string key = screen.DeviceName + "|" + bounds.Width + "x" + bounds.Height;
                        if (key != opened)
                        {
                            if (duplication != null) { duplication.Dispose(); duplication = null; }
                            duplication = DesktopDuplication.TryOpen(screen.DeviceName, bounds.Size);
                            opened = key;
                        }
                        Bitmap source = null;
                        bool changed = true;
                        if (duplication != null && !duplication.Read(bounds.Size, out changed))
                        {
                            // Access is lost on mode changes and desktop switches; this tick
                            // copies the screen and the next one opens the duplication again.
                            duplication.Dispose(); duplication = null; opened = null; changed = true;
                        }
                        if (duplication != null) source = changed ? duplication.Pixels : null;
                        else
                        {
                            if (copy == null || copy.Size != bounds.Size) { if (copy != null) copy.Dispose(); copy = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb); }
                            using (var g = Graphics.FromImage(copy)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                            source = copy;
                        }
                        // A null source means nothing changed since the last read, or the
                        // duplication has not delivered its first frame yet.
                        if (source != null)
                        {
                            int width = Math.Min(bounds.Width, maxWidth);
                            int height = Math.Max(1, (int)Math.Round((double)bounds.Height * width / bounds.Width));
                            if (scaled == null || scaled.Width != width || scaled.Height != height) { if (scaled != null) scaled.Dispose(); scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb); }
                            using (var g = Graphics.FromImage(scaled))
                            {
                                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                                g.PixelOffsetMode = PixelOffsetMode.Half;
                                g.DrawImage(source, new Rectangle(0, 0, width, height));
                            }
                            byte[] pixels = Pixels(scaled);
                            int q = quality;
                            // A new quality is published even over unchanged pixels, so the
                            // tablet sees the setting take effect.
                            if (previous == null || q != previousQuality || !pixels.SequenceEqual(previous))
                            {
                                byte[] jpeg = Encode(scaled, q);
                                previous = pixels; previousQuality = q;
                                lock (gate)
                                {
                                    if (!Current(id)) return;
                                    latest = new CaptureFrame { Sequence = ++sequence, Width = width, Height = height, CaptureMs = clock.Elapsed.TotalMilliseconds, PublishedAt = Stopwatch.GetTimestamp(), Bytes = jpeg };
                                    Monitor.PulseAll(gate);
                                }
                            }
                        }
                        lock (gate)
                        {
                            if (!Current(id)) return;
                            // The server counts a viewer as receiving only while frames reach it,
                            // so a still screen publishes its last frame again under a new number.
                            if (latest != null && Stopwatch.GetTimestamp() - latest.PublishedAt >= 2 * Stopwatch.Frequency)
                            {
                                latest = new CaptureFrame { Sequence = ++sequence, Width = latest.Width, Height = latest.Height, CaptureMs = latest.CaptureMs, PublishedAt = Stopwatch.GetTimestamp(), Bytes = latest.Bytes };
                                Monitor.PulseAll(gate);
                            }
                        }
                        error = "";
                    }
                    catch (Exception ex)
                    {
                        // Anything escaping this thread would end the whole app, and a failed copy
                        // (a locked desktop, a screen being removed) often passes, so the reason
                        // is kept for /api/status and the next tick tries again.
                        error = ex.Message;
                    }
                    lock (gate)
                    {
                        int wait = (int)(1000.0 / fps - clock.ElapsedMilliseconds);
                        if (Current(id) && wait > 0) Monitor.Wait(gate, wait);
                    }
                }
            }
            finally
            {
                if (duplication != null) duplication.Dispose();
                if (copy != null) copy.Dispose();
                if (scaled != null) scaled.Dispose();
            }
        }

        private static byte[] Pixels(Bitmap bitmap)
        {
            BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                var bytes = new byte[Math.Abs(data.Stride) * data.Height];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                return bytes;
            }
            finally { bitmap.UnlockBits(data); }
        }

        private static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

        private static byte[] Encode(Bitmap bitmap, int quality)
        {
            using (var parameters = new EncoderParameters(1))
            using (var stream = new MemoryStream())
            {
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                bitmap.Save(stream, Jpeg, parameters);
                return stream.ToArray();
            }
        }

        private const uint MoveFlags = 0x0001 | 0x8000 | 0x4000; // MOVE | ABSOLUTE | VIRTUALDESK
        private const uint LeftDown = 0x0002, LeftUp = 0x0004, WheelFlag = 0x0800;

        private static NativeInput Mouse(uint flags, int data, int x, int y)
        {
            return new NativeInput { Type = 0, Mouse = new MouseInput { X = x, Y = y, Data = data, Flags = flags } };
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, NativeInput[] inputs, int size);
        /// <summary>
        /// INPUT with only its mouse member: MOUSEINPUT is the largest member of the native union,
        /// and its pointer field gives the union the alignment it has natively, so the size
        /// matches on 32 and 64 bits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct NativeInput { public uint Type; public MouseInput Mouse; }
        [StructLayout(LayoutKind.Sequential)] private struct MouseInput { public int X, Y, Data; public uint Flags, Time; public IntPtr ExtraInfo; }
    }
}
