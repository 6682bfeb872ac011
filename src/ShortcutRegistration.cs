/*
 * Creates or repairs the Start menu and desktop shortcuts to the running TabletBridge.exe. The
 * shortcuts are written through the WScript.Shell COM object called by late binding, as
 * FirewallSetup does with the firewall objects, so no interop assembly is needed. A shortcut that
 * already points at this executable is left untouched; a missing one, or one left pointing at an
 * older install folder, is (re)written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TabletBridge
{
    internal static class ShortcutRegistration
    {
        /// <summary>
        /// Runs on every start. Shortcuts are a convenience, so any failure is swallowed and the
        /// app still opens.
        /// </summary>
        internal static void TryRegister()
        {
            try { Register(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the paths of the shortcuts it created or repaired, empty when both were already
        /// correct. Errors propagate, so the About window can show them.
        /// </summary>
        internal static string[] Register()
        {
            string exe = Path.GetFullPath(typeof(ShortcutRegistration).Assembly.Location);
            List<string> changed = new List<string>();
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            try
            {
                foreach (string folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Programs), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) })
                {
                    // GetFolderPath gives "" for a folder that does not exist, and a bare file name
                    // would land in the working directory.
                    if (folder.Length == 0) continue;
                    string path = Path.Combine(folder, "TabletBridge.lnk");
                    // CreateShortcut opens an existing .lnk or starts a new one; nothing is written
                    // until Save.
                    object link = Call(shell, "CreateShortcut", path);
                    try
                    {
                        if (File.Exists(path) && string.Equals(Convert.ToString(Get(link, "TargetPath"), CultureInfo.InvariantCulture), exe, StringComparison.OrdinalIgnoreCase)) continue;
                        Put(link, "TargetPath", exe);
                        Put(link, "WorkingDirectory", Path.GetDirectoryName(exe));
                        Put(link, "IconLocation", exe + ",0");
                        Put(link, "Description", "PC 화면을 태블릿에 표시합니다.");
                        Call(link, "Save");
                        changed.Add(path);
                    }
                    finally { Release(link); }
                }
            }
            finally { Release(shell); }
            return changed.ToArray();
        }

        static object Get(object target, string property)
        {
            return target.GetType().InvokeMember(property, BindingFlags.GetProperty, null, target, null, CultureInfo.InvariantCulture);
        }
        static void Put(object target, string property, object value)
        {
            target.GetType().InvokeMember(property, BindingFlags.SetProperty, null, target, new[] { value }, CultureInfo.InvariantCulture);
        }
        static object Call(object target, string method, params object[] args)
        {
            return target.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, target, args, CultureInfo.InvariantCulture);
        }
        static void Release(object value)
        {
            if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
        }
    }
}
