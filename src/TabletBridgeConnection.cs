/*
 * Enumerations naming the connection kinds, the steps of a connection flow, and the device states
 * a USB check can report.
 */
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TabletBridge
{
    internal enum ConnectionKind { Usb, Wifi, UsbNetwork }
    internal enum FlowStep { Method, Prepare, Attach, Authorize, Display, Pair, Connected }
    internal enum UsbDeviceState { ToolsMissing, None, Unauthorized, Offline, Multiple, Ready, Error }
}
