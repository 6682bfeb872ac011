/*
 * Gives context menus an 11-point font and images scaled to the menu's DPI, and reapplies both
 * every time the menu opens.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace TabletBridge;

internal static class DpiMenus
{
    static readonly ConditionalWeakTable<ContextMenuStrip,object> Prepared=new();
    public static void Prepare(ContextMenuStrip menu)
    {
        // The marker table ensures the Opened handler is added only once per menu.
        if(!Prepared.TryGetValue(menu,out _)){Prepared.Add(menu,new object());menu.Opened += (_,_)=>Apply(menu);}
        Apply(menu);
    }
    static void Apply(ContextMenuStrip menu)
    {
        DpiFonts.Use(menu,11);
        // Images are 20 px at 96 DPI, and 30 px at 144 DPI.
        int image=(int)Math.Round(20*menu.DeviceDpi/96f);
        menu.ImageScalingSize=new Size(image,image);
        menu.PerformLayout();
    }
}
