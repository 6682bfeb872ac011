/*
 * Colours a window's title bar to match the page beneath it, through the desktop window manager.
 * Only Windows 11 knows the caption colour attribute; elsewhere the call fails and the window
 * keeps the system caption.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace TabletBridge
{
    internal static class TabColor
    {
        /// <summary>
        /// DWMWA_CAPTION_COLOR, available from Windows 11 (build 22000).
        /// </summary>
        private const int CaptionColorAttribute = 35;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        /// <summary>
        /// Gives the caption the wizard's background colour. The returned HRESULT is ignored on
        /// purpose: on Windows 10 the attribute is unknown and the default caption is fine.
        /// </summary>
        internal static void ApplyCaption(IntPtr handle)
        {
            Color color = WizardTheme.Background;
            // A COLORREF is 0x00BBGGRR.
            int colorRef = color.R | (color.G << 8) | (color.B << 16);
            DwmSetWindowAttribute(handle, CaptionColorAttribute, ref colorRef, sizeof(int));
        }
    }
}
