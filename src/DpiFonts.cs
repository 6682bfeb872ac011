/*
 * Keeps font sizes in points for each control and turns them into pixel-unit fonts for a given
 * DPI, creating, owning and disposing each font it sets. Use records a control's size, style and
 * family and applies it at the control's DeviceDpi. Apply walks a control tree and re-applies the
 * recorded fonts at a chosen DPI. DpiLayout records a form's geometry once as 96-DPI values,
 * rescales all of it for a target DPI, and then re-applies fonts. FitDpi picks the largest DPI at
 * which a design size still fits the available space.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace TabletBridge;

internal static class DpiFonts
{
    /// <summary>
    /// A weak table, so recorded definitions never keep a control alive.
    /// </summary>
    static readonly ConditionalWeakTable<Control, Definition> Fonts = new();

    sealed class Definition
    {
        internal float Points; internal FontStyle Style; internal string? Family;
        /// <summary>
        /// The family Owned was built with, compared so that a changed family forces a new font.
        /// </summary>
        internal string? AppliedFamily;
        /// <summary>
        /// The font this helper created and set on the control; it is disposed when replaced or
        /// when the control is disposed.
        /// </summary>
        internal Font? Owned;
    }

    internal static T Use<T>(T control, float points, FontStyle style = FontStyle.Regular, string? family = null) where T : Control
    {
        if(!Fonts.TryGetValue(control, out Definition? d))
        {
            d=new Definition(); Fonts.Add(control,d); Definition owned=d;
            // The handler is added only on first registration, so repeated Use calls don't stack
            // handlers.
            control.Disposed += (_,_) => { if(owned.Owned!=null){owned.Owned.Dispose(); owned.Owned=null;} };
        }
        // A null family falls back to the fixed default family name.
        d.Points=points; d.Style=style; d.Family=family ?? "맑은 고딕";
        ApplyOne(control,d,control.DeviceDpi);
        return control;
    }
    /// <summary>
    /// One point is 1/72 inch, so 11 pt is 14.67 px at 96 DPI and 22 px at 144 DPI.
    /// </summary>
    internal static float Pixels(float points,int layoutDpi) => points*layoutDpi/72f;
    internal static int LayoutDpi(Control control)
    {
        if(control.FindForm() is MainForm main) return main.LayoutDpi;
        if(control.FindForm() is DpiDialog dialog) return dialog.LayoutDpi;
        return Math.Max(96,control.DeviceDpi);
    }
    static void ApplyOne(Control control,Definition value,int dpi)
    {
        float size=Pixels(value.Points,dpi);
        // Skips rebuilding while the control still holds this helper's own font at the same size
        // (within 0.03 px), style and family. If other code replaced the font, ReferenceEquals
        // fails and the font is rebuilt.
        if(control.Font.Unit == GraphicsUnit.Pixel && Math.Abs(control.Font.Size-size)<.03f && control.Font.Style==value.Style && ReferenceEquals(control.Font,value.Owned) && value.AppliedFamily==value.Family) return;
        Font? old=value.Owned;
        value.Owned=new Font(value.Family!,size,value.Style,GraphicsUnit.Pixel);
        value.AppliedFamily=value.Family;
        // The new font is set before the old one is disposed, so the control never holds a
        // disposed font.
        control.Font=value.Owned; old?.Dispose();
    }
    internal static void Apply(Control root) => Apply(root,root.DeviceDpi);
    internal static void Apply(Control root,int dpi)
    {
        // Controls with no definition keep their font, but their children are still visited.
        if(Fonts.TryGetValue(root,out Definition? d)) ApplyOne(root,d,dpi);
        foreach(Control c in root.Controls) Apply(c,dpi);
    }
}

internal sealed class DpiLayout
{
    internal SizeF LogicalClient; internal Size LogicalMinimum;
    readonly System.Collections.Generic.List<Item> items=new();
    /// <summary>
    /// Apply scales by dpi/96, so the captured state is treated as the 96-DPI design.
    /// </summary>
    internal DpiLayout(Form form){LogicalClient=form.ClientSize; LogicalMinimum=form.MinimumSize; Capture(form);}    
    void Capture(Control c)
    {
        Item item=new(){Control=c,Bounds=c.Bounds,Margin=c.Margin,Padding=c.Padding,Minimum=c.MinimumSize,Maximum=c.MaximumSize};
        if(c is TableLayoutPanel table)
        {
            item.Rows=new float[table.RowStyles.Count];
            // -1 marks non-absolute rows and columns, which Apply leaves unchanged.
            for(int i=0;i<item.Rows.Length;i++) item.Rows[i]=table.RowStyles[i].SizeType==SizeType.Absolute?table.RowStyles[i].Height:-1;
            item.Columns=new float[table.ColumnStyles.Count];
            for(int i=0;i<item.Columns.Length;i++) item.Columns[i]=table.ColumnStyles[i].SizeType==SizeType.Absolute?table.ColumnStyles[i].Width:-1;
        }
        if(c is TabControl tabs) item.TabPadding=tabs.Padding;
        items.Add(item);
        foreach(Control child in c.Controls) Capture(child);
    }
    /// <summary>
    /// For a design of 800x600 and 1200x800 available, the ratios are 1.5 and 1.33, giving
    /// floor(128)=128; on a 144-DPI monitor min(144,128)=128. The result is never above
    /// max(96,monitorDpi) and never below 1.
    /// </summary>
    internal static int FitDpi(SizeF design,Size available,int monitorDpi)=>Math.Max(1,Math.Min(Math.Max(96,monitorDpi),(int)Math.Floor(96*Math.Min(available.Width/Math.Max(1.0,design.Width),available.Height/Math.Max(1.0,design.Height)))));
    static int Pixel(float v,float scale)=>(int)Math.Round(v*scale);
    static Size Scaled(Size v,float scale)=>new(Pixel(v.Width,scale),Pixel(v.Height,scale));
    static Padding Scaled(Padding v,float scale)=>new(Pixel(v.Left,scale),Pixel(v.Top,scale),Pixel(v.Right,scale),Pixel(v.Bottom,scale));
    internal void Apply(Form form,int dpi)
    {
        float scale=dpi/96f;
        // All controls are suspended first, so property changes don't trigger layout one at a
        // time.
        foreach(Item item in items) item.Control.SuspendLayout();
        // Finally resumes in reverse capture order, so children resume before parents, skipping
        // disposed controls.
        try
        {
            foreach(Item item in items)
            {
                Control c=item.Control; if(c.IsDisposed) continue;
                c.Margin=Scaled(item.Margin,scale); c.Padding=Scaled(item.Padding,scale);
                // The form's own size comes from ClientSize below, not from SetBounds.
                if(c!=form)
                {
                    c.MinimumSize=Scaled(item.Minimum,scale); c.MaximumSize=Scaled(item.Maximum,scale);
                    c.SetBounds(Pixel(item.Bounds.X,scale),Pixel(item.Bounds.Y,scale),Pixel(item.Bounds.Width,scale),Pixel(item.Bounds.Height,scale));
                }
                if(c is TableLayoutPanel table)
                {
                    // This assumes the row and column style counts are unchanged since capture.
                    for(int i=0;i<item.Rows!.Length;i++) if(item.Rows[i]>=0) table.RowStyles[i].Height=Pixel(item.Rows[i],scale);
                    for(int i=0;i<item.Columns!.Length;i++) if(item.Columns[i]>=0) table.ColumnStyles[i].Width=Pixel(item.Columns[i],scale);
                }
                if(c is TabControl tabs) tabs.Padding=new System.Drawing.Point(Pixel(item.TabPadding.X,scale),Pixel(item.TabPadding.Y,scale));
            }
            form.ClientSize=new Size(Pixel(LogicalClient.Width,scale),Pixel(LogicalClient.Height,scale));
            // Fonts are applied while layout is still suspended, after bounds are set.
            DpiFonts.Apply(form,dpi);
        }
        finally { for(int i=items.Count-1;i>=0;i--) if(!items[i].Control.IsDisposed)items[i].Control.ResumeLayout(true); }
        form.PerformLayout();
    }
    sealed class Item
    {
        internal Control Control=null!; internal Rectangle Bounds; internal Padding Margin; internal Padding Padding;
        internal Size Minimum,Maximum; internal float[]? Rows,Columns; internal System.Drawing.Point TabPadding;
    }
}
