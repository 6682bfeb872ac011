/*
 * Builds a modal dialog with a read-only, scrollable text box above a row of buttons, hands it to
 * CompleteLayout, and returns the button's result. The using block disposes the form after it
 * closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TabletBridge;

internal static class DpiMessage
{
    public static DialogResult Show(string text,string title,MessageBoxButtons buttons=MessageBoxButtons.OK,MessageBoxIcon icon=MessageBoxIcon.None)
        => Show(null,text,title,buttons,icon);
    public static DialogResult Show(IWin32Window? owner,string text,string title,MessageBoxButtons buttons=MessageBoxButtons.OK,MessageBoxIcon icon=MessageBoxIcon.None)
    {
        using DpiDialog form=new(){Text=title,ClientSize=new Size(640,420),FormBorderStyle=FormBorderStyle.Sizable};
        TableLayoutPanel layout=new(){Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Padding=new Padding(24)};
        layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        // A fixed 52-pixel row holds the 36-pixel buttons plus 6 pixels of top padding.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,52));
        layout.Controls.Add(new TextBox{Text=text,ReadOnly=true,Multiline=true,WordWrap=true,ScrollBars=ScrollBars.Vertical,BorderStyle=BorderStyle.None,BackColor=Color.White,Dock=DockStyle.Fill},0,0);
        FlowLayoutPanel panel=new(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(0,6,0,0)};
        // YesNo gives an affirmative button returning Yes. Any other buttons value collapses to a
        // single button returning OK.
        Button ok=new(){Text=buttons==MessageBoxButtons.YesNo?"예":"확인",DialogResult=buttons==MessageBoxButtons.YesNo?DialogResult.Yes:DialogResult.OK,Size=new Size(110,36)};
        panel.Controls.Add(ok); form.AcceptButton=ok;
        // Escape maps to No for YesNo; otherwise it maps to the OK button, so closing the dialog
        // returns OK.
        if(buttons==MessageBoxButtons.YesNo)
        {
            Button no=new(){Text="아니요",DialogResult=DialogResult.No,Size=new Size(110,36)};
            panel.Controls.Add(no); form.CancelButton=no;
        }
        else form.CancelButton=ok;
        layout.Controls.Add(panel,0,1);
        form.Controls.Add(layout); form.CompleteLayout();
        return owner==null?form.ShowDialog():form.ShowDialog(owner);
    }
}
