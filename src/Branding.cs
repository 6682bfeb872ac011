/*
 * Sets the process's taskbar identity and gives every form one application icon, loaded once from
 * an embedded resource.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TabletBridge
{
    internal static class Branding
    {
        internal const string Copyright = "© 2026 BRASATIA. All rights reserved.";
        internal const string AppUserModelId = "BRASATIA.TabletBridge";
        /// <summary>
        /// The thread-safe Lazy loads the icon at most once, even when forms are created from
        /// several threads.
        /// </summary>
        private static readonly Lazy<Icon> SharedIcon = new Lazy<Icon>(LoadIcon, true);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string appId);

        public static Icon AppIcon { get { return SharedIcon.Value; } }

        public static void Initialize()
        {
            var result = SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
            // A negative HRESULT is turned into an exception so that a failed identity change is
            // not ignored.
            if (result < 0) Marshal.ThrowExceptionForHR(result);
        }

        public static void Apply(Form form)
        {
            if (form == null) throw new ArgumentNullException("form");
            // Every form gets the same Icon instance, so no single form should dispose it.
            form.Icon = AppIcon;
            form.ShowIcon = true;
        }

        private static Icon LoadIcon()
        {
            using (var stream = typeof(Branding).Assembly.GetManifestResourceStream("TabletBridge.AppIcon"))
            {
                if (stream == null) throw new FileNotFoundException(
                    "TabletBridge 앱 아이콘이 실행 파일에 포함되지 않았습니다. 최신 배포 파일을 다시 확인하세요.");
                // Cloning gives an icon that does not depend on the resource stream, which is
                // disposed when the method returns.
                using (var icon = new Icon(stream)) return (Icon)icon.Clone();
            }
        }
    }
}
