/*
 * Holds a single constant, a payload hash written as uppercase hex.
 */
using System.IO.Compression;

namespace TabletBridge
{
    internal static class InstallerPayload
    {
        internal const string PayloadHash = "08C2D6F4B4F1A28529905C3636EF4B0735066C66ECFD4776F4376FEA767FF193";
    }
}
