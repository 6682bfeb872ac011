/*
 * Opens a DXGI duplication of one named monitor and copies its frames into a reusable 32-bit
 * bitmap. TryOpen searches every adapter and output for a name and size match, then builds a
 * Direct3D device, a duplication and COM method delegates read from vtables. Each Read call
 * acquires at most one frame without waiting and copies only the union of moved and dirty
 * rectangles through a CPU-readable staging texture into Pixels. The staging texture and bitmap
 * are created on the first delivered frame and reused afterwards, so unchanged pixels persist
 * between calls. Dispose releases all native objects and the bitmap.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace PrilaTec.Streaming
{
    internal sealed class DesktopDuplication : IDisposable
    {
        /// <summary>
        /// HRESULT returned by acquire when no new frame arrived within the zero timeout; Read
        /// treats it as success with nothing changed.
        /// </summary>
        private const int WaitTimeout = unchecked((int)0x887A0027);
        /// <summary>
        /// Returned by adapter enumeration past the last adapter, which ends the search in Open.
        /// </summary>
        private const int NotFound = unchecked((int)0x887A0002);
        /// <summary>
        /// The only texture format Read accepts, matching the 4-byte pixels copied into the
        /// Format32bppRgb bitmap.
        /// </summary>
        private const int Bgra8 = 87;
        private static readonly Guid FactoryId = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        private static readonly Guid Output1Id = new Guid("00cddea8-939b-4b83-a340-a685226666cc");
        private static readonly Guid Texture2DId = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
        private IntPtr device;
        private IntPtr context;
        private IntPtr duplication;
        /// <summary>
        /// Created on the first delivered frame; a zero value marks that frame as a keyframe that
        /// must be copied whole.
        /// </summary>
        private IntPtr staging;
        private AcquireFrame acquire;
        private ReleaseFrame release;
        private CopyResource copy;
        private CopyRegion copyRegion;
        private GetFrameRects dirtyRects;
        private GetFrameRects moveRects;
        /// <summary>
        /// Grow-only unmanaged buffer shared by both rectangle queries; metadataCapacity is its
        /// size in bytes.
        /// </summary>
        private IntPtr metadata;
        private uint metadataCapacity;
        /// <summary>
        /// Masking state of the previous frame; a change in either direction forces a full copy.
        /// </summary>
        private bool protectedContentMasked;
        private MapTexture map;
        private UnmapTexture unmap;
        private Bitmap pixels;

        internal static void EnablePhysicalDisplayCoordinates()
        {
            // EntryPointNotFoundException is swallowed, so on systems without this export the call
            // does nothing.
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); }
            catch (EntryPointNotFoundException) { }
        }
        [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr context);

        /// <summary>
        /// Null until the first successful keyframe Read, and disposed by Dispose, so callers must
        /// not hold it past either.
        /// </summary>
        public Bitmap Pixels { get { return pixels; } }

        public static DesktopDuplication TryOpen(string name, Size size)
        {
            DesktopDuplication result = new DesktopDuplication();
            // COMException and similar interop failures, missing DLLs and missing exports all end
            // in a disposed instance and a null result instead of an exception.
            try { if (result.Open(name, size)) return result; }
            catch (System.Runtime.InteropServices.ExternalException) { }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            result.Dispose();
            return null;
        }

        private bool Open(string name, Size size)
        {
            IntPtr factory = IntPtr.Zero;
            try
            {
                Guid id = FactoryId;
                // A negative HRESULT means failure; the factory is released in the finally block
                // on every path.
                if (CreateDXGIFactory1(ref id, out factory) < 0) return false;
                Enumerate enumerate = Method<Enumerate>(factory, 12);
                for (uint index = 0; ; index++)
                {
                    IntPtr adapter = IntPtr.Zero;
                    try
                    {
                        int hr = enumerate(factory, index, out adapter);
                        // Both end-of-list and any other failure stop the search; the adapter from
                        // this iteration is still released by the finally.
                        if (hr == NotFound) return false;
                        if (hr < 0) return false;
                        // A false result from TryAdapter moves on to the next adapter, so a
                        // monitor is found whichever card drives it.
                        if (TryAdapter(adapter, name, size)) return true;
                    }
                    finally { Release(ref adapter); }
                }
            }
            finally { Release(ref factory); }
        }

        private bool TryAdapter(IntPtr adapter, string name, Size size)
        {
            Enumerate enumerateOutputs = Method<Enumerate>(adapter, 7);
            for (uint outputIndex = 0; ; outputIndex++)
            {
                IntPtr output = IntPtr.Zero, output1 = IntPtr.Zero;
                try
                {
                    // Any failure, including running past the last output, ends the search on this
                    // adapter.
                    if (enumerateOutputs(adapter, outputIndex, out output) < 0) return false;
                    OutputDescription description;
                    // Outputs whose description cannot be read or whose name differs are skipped;
                    // the name comparison ignores case.
                    if (Method<GetOutputDesc>(output, 7)(output, out description) < 0 ||
                        !string.Equals(description.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    // Once the named output is found, a detached output, any rotation value other
                    // than 1, or a desktop size different from the requested size rejects this
                    // adapter outright.
                    if (description.Attached == 0 || description.Rotation != 1 ||
                        description.Right - description.Left != size.Width || description.Bottom - description.Top != size.Height) return false;
                    Guid id = Output1Id;
                    // The duplication needs the Output1Id interface of the output and a device
                    // created on the same adapter; the order matters because Duplicate takes that
                    // device.
                    int featureLevel; if (Marshal.QueryInterface(output, ref id, out output1) < 0 || D3D11CreateDevice(adapter, 0, IntPtr.Zero, 0x20, IntPtr.Zero, 0, 7, out device, out featureLevel, out context) < 0 || Method<Duplicate>(output1, 22)(output1, device, out duplication) < 0)
                    {
                        // Releases whatever device or context was already created so a later
                        // adapter starts from zero handles.
                        Dispose();
                        return false;
                    }
                    // Delegates are read from the vtables once here and reused by every Read call.
                    acquire = Method<AcquireFrame>(duplication, 8);
                    release = Method<ReleaseFrame>(duplication, 14);
                    dirtyRects = Method<GetFrameRects>(duplication, 9);
                    moveRects = Method<GetFrameRects>(duplication, 10);
                    copyRegion = Method<CopyRegion>(context, 46);
                    copy = Method<CopyResource>(context, 47);
                    map = Method<MapTexture>(context, 14);
                    unmap = Method<UnmapTexture>(context, 15);
                    return true;
                }
                finally { Release(ref output1); Release(ref output); }
            }
        }

        public bool Read(Size size, out bool changed)
        {
            changed = false;
            IntPtr resource = IntPtr.Zero;
            FrameInfo info;
            // Zero timeout makes this poll: at most one frame is taken per call and the caller
            // decides the pacing.
            int acquired = acquire(duplication, 0, out info, out resource);
            if (acquired == WaitTimeout) return true;
            // Early returns here come before the try, so release is only called on a frame that
            // was actually acquired.
            if (acquired < 0) return false;
            IntPtr texture = IntPtr.Zero;
            try
            {
                // A frame with no new present and an unchanged masking state carries only pointer
                // updates, so the bitmap is left alone.
                if (pixels != null && info.LastPresent == 0 &&
                    protectedContentMasked == (info.ProtectedContentMasked != 0)) return true;
                Guid id = Texture2DId;
                if (Marshal.QueryInterface(resource, ref id, out texture) < 0) return false;
                // The first delivered frame checks the texture and builds the staging texture and
                // bitmap; later frames reuse both.
                bool keyframe = staging == IntPtr.Zero;
                if (keyframe)
                {
                    TextureDescription description;
                    Method<GetTextureDesc>(texture, 10)(texture, out description);
                    // A frame whose size or format differs from the requested size fails the read
                    // instead of copying mismatched rows.
                    if (description.Width != size.Width || description.Height != size.Height ||
                        description.Format != Bgra8) return false;
                    // The frame's own description is reused with changed usage, binding, access
                    // and misc flags, giving a texture that map can read on the CPU.
                    description.Usage = 3;
                    description.BindFlags = 0;
                    description.CpuAccess = 0x00020000;
                    description.MiscFlags = 0;
                    if (Method<CreateTexture>(device, 5)(device, ref description, IntPtr.Zero, out staging) < 0) return false;
                    pixels = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                }
                Rectangle desktop = new Rectangle(Point.Empty, size);
                bool maskedNow = info.ProtectedContentMasked != 0;
                // Keyframes, masked frames and masking transitions copy the whole desktop;
                // otherwise only the bounding box of moved and dirty rectangles, for example dirty
                // (10,20)-(110,70) plus move target (200,0)-(300,50) gives (10,0)-(300,70).
                Rectangle copied = keyframe || maskedNow || protectedContentMasked != maskedNow ? desktop : ReadChangedArea(info.MetadataBytes, desktop);
                protectedContentMasked = maskedNow;
                if (copied == desktop) copy(context, staging, texture);
                else
                {
                    ResourceBox box = new ResourceBox { Left = copied.Left, Top = copied.Top, Right = copied.Right, Bottom = copied.Bottom, Back = 1 };
                    // The region lands at the same coordinates in staging, so staging keeps
                    // earlier pixels outside it and both buffers are addressed in desktop
                    // coordinates.
                    copyRegion(context, staging, 0, box.Left, box.Top, 0, texture, 0, ref box);
                }
                MappedResource mapped;
                if (map(context, staging, 0, 1, 0, out mapped) < 0) return false;
                try
                {
                    // A partial copy locks ReadWrite so pixels outside the copied area keep their
                    // previous values; a full copy overwrites everything and can lock WriteOnly.
                    System.Drawing.Imaging.BitmapData data = pixels.LockBits(new Rectangle(Point.Empty, size),
                        copied == desktop ? System.Drawing.Imaging.ImageLockMode.WriteOnly : System.Drawing.Imaging.ImageLockMode.ReadWrite,
                        System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    try
                    {
                        int rowSize = size.Width * 4;
                        if (mapped.RowPitch < rowSize) return false;
                        // With equal strides and a full copy, the whole image moves in one call.
                        if (copied == desktop && data.Stride == rowSize && mapped.RowPitch == rowSize) MoveMemory(data.Scan0, mapped.Data, (UIntPtr)(rowSize * size.Height));
                        else
                        {
                            // Each row copies only the changed columns; for the (10,0)-(300,70)
                            // box that is offset 40 and 1160 bytes for rows 0 through 69.
                            int byteOffset = copied.Left * 4;
                            UIntPtr byteWidth = (UIntPtr)(copied.Width * 4);
                            for (int row = copied.Top; row < copied.Bottom; row++)
                                MoveMemory(IntPtr.Add(data.Scan0, row * data.Stride + byteOffset), IntPtr.Add(mapped.Data, row * (int)mapped.RowPitch + byteOffset), byteWidth);
                        }
                    }
                    finally { pixels.UnlockBits(data); }
                }
                finally { unmap(context, staging, 0); }
                // Only reached after the bitmap was updated; every earlier path leaves changed
                // false.
                changed = true;
                return true;
            }
            finally { Release(ref texture); Release(ref resource); release(duplication); }
        }

        /// <summary>
        /// Returns the bounding rectangle of all moved and dirty areas, or the whole desktop when
        /// the metadata is absent, above 512 KiB, unreadable or empty.
        /// </summary>
        private Rectangle ReadChangedArea(uint size, Rectangle desktop)
        {
            if (size == 0 || size > 512 * 1024) return desktop;
            // The buffer only grows; a smaller later frame keeps the larger allocation.
            if (metadataCapacity < size)
            {
                IntPtr larger = Marshal.AllocHGlobal((int)size);
                if (metadata != IntPtr.Zero) Marshal.FreeHGlobal(metadata);
                metadata = larger;
                metadataCapacity = size;
            }
            Rectangle changed = Rectangle.Empty;
            // Move rectangles use 24-byte elements whose destination rectangle starts after 8
            // leading bytes; dirty rectangles are plain 16-byte rectangles.
            if (!AddRectangles(moveRects, 24, 8, desktop, ref changed) || !AddRectangles(dirtyRects, 16, 0, desktop, ref changed) || changed.IsEmpty) return desktop;
            return changed;
        }

        /// <summary>
        /// Reads one rectangle list into metadata and widens changed to cover each entry; false
        /// rejects the frame's metadata, and the caller then copies the whole desktop.
        /// </summary>
        private bool AddRectangles(GetFrameRects getRectangles, int elementBytes, int rectangleOffset, Rectangle desktop, ref Rectangle changed)
        {
            uint bytes;
            if (getRectangles(duplication, metadataCapacity, metadata, out bytes) < 0 ||
                bytes > metadataCapacity || bytes % elementBytes != 0) return false;
            for (int start = 0; start < bytes; start += elementBytes)
            {
                int at = start + rectangleOffset;
                int left = Marshal.ReadInt32(metadata, at), top = Marshal.ReadInt32(metadata, at + 4);
                int right = Marshal.ReadInt32(metadata, at + 8), bottom = Marshal.ReadInt32(metadata, at + 12);
                // Any rectangle outside the desktop or with zero or negative width or height
                // rejects the whole list, since the row loop in Read trusts these bounds.
                if (left < 0 || top < 0 || right > desktop.Right || bottom > desktop.Bottom || left >= right || top >= bottom) return false;
                Rectangle rectangle = Rectangle.FromLTRB(left, top, right, bottom);
                changed = changed.IsEmpty ? rectangle : Rectangle.Union(changed, rectangle);
            }
            return true;
        }

        public void Dispose()
        {
            // Every handle is zeroed after release, so calling Dispose twice or after a failed
            // TryAdapter does nothing further.
            if (metadata != IntPtr.Zero) { Marshal.FreeHGlobal(metadata); metadata = IntPtr.Zero; metadataCapacity = 0; }
            if (pixels != null) { pixels.Dispose(); pixels = null; }
            Release(ref staging); Release(ref duplication); Release(ref context); Release(ref device);
        }

        /// <summary>
        /// Reads the vtable pointer at the start of a COM object and wraps the function at the
        /// given slot as a delegate of type T.
        /// </summary>
        private static T Method<T>(IntPtr instance, int slot) where T : class
        {
            IntPtr table = Marshal.ReadIntPtr(instance);
            IntPtr function = Marshal.ReadIntPtr(table, slot * IntPtr.Size);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(function, typeof(T));
        }

        private static void Release(ref IntPtr instance)
        {
            if (instance == IntPtr.Zero) return;
            // Zeroing the field makes repeat releases of the same handle do nothing.
            Marshal.Release(instance); instance = IntPtr.Zero;
        }

        [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1")]
        private static extern int CreateDXGIFactory1(ref Guid id, out IntPtr factory);
        [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice")]
        private static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, uint flags, IntPtr levels, uint levelCount, uint sdkVersion, out IntPtr device, out int featureLevel, out IntPtr context);
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        private static extern void MoveMemory(IntPtr target, IntPtr source, UIntPtr length);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Enumerate(IntPtr self, uint index, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetOutputDesc(IntPtr self, out OutputDescription desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Duplicate(IntPtr self, IntPtr adapterDevice, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int AcquireFrame(IntPtr self, uint timeout, out FrameInfo info, out IntPtr resource);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ReleaseFrame(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetFrameRects(IntPtr self, uint capacity, IntPtr buffer, out uint bytes);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void GetTextureDesc(IntPtr self, out TextureDescription desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CopyRegion(IntPtr self, IntPtr target, uint targetSubresource, int x, int y, int z, IntPtr source, uint sourceSubresource, ref ResourceBox box);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CopyResource(IntPtr self, IntPtr target, IntPtr source);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateTexture(IntPtr self, ref TextureDescription desc, IntPtr initial, out IntPtr texture);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int MapTexture(IntPtr self, IntPtr resource, uint subresource, int type, uint flags, out MappedResource mapped);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void UnmapTexture(IntPtr self, IntPtr resource, uint subresource);
        /// <summary>
        /// Field order and the 32-character name must match the native layout, because the struct
        /// is filled directly by the output description call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct OutputDescription { [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name; public int Left, Top, Right, Bottom, Attached, Rotation; public IntPtr Monitor; }
        /// <summary>
        /// Filled by acquire; only LastPresent, ProtectedContentMasked and MetadataBytes are used
        /// by Read.
        /// </summary>
        private struct FrameInfo { public long LastPresent, LastMouseUpdate; public uint AccumulatedFrames; public int RectanglesCoalesced, ProtectedContentMasked, PointerX, PointerY, PointerVisible; public uint MetadataBytes, PointerShapeBytes; }
        private struct TextureDescription { public uint Width, Height, MipLevels, ArraySize; public int Format; public uint Samples, SampleQuality; public int Usage; public uint BindFlags, CpuAccess, MiscFlags; }
        private struct ResourceBox { public int Left, Top, Front, Right, Bottom, Back; }
        private struct MappedResource { public IntPtr Data; public uint RowPitch, DepthPitch; }
    }
}
