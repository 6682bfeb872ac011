/*
 * Mutable tablet status holder whose Serial and Message start as empty strings rather than null.
 */
using System.Net.Sockets;
using System.Windows.Forms;
using PrilaTec.Streaming;

namespace TabletBridge
{
    internal sealed class UsbDeviceStatus
    {
        public UsbDeviceState State;
        public string Serial = "";
        public string Message = "";
    }
}
