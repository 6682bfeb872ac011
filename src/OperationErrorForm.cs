/*
 * Shows a failure message in a resizable modal dialog, with a read-only text box that holds the
 * full message, a button that copies it to the clipboard, and a single button that closes the
 * dialog.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TabletBridge
{
    sealed class OperationErrorForm : DpiDialog
    {
        public OperationErrorForm(string message)
        {
            Branding.Apply(this);
            Text = "설정 오류 · 처리 방법";
            ClientSize = new Size(680, 480);
            MinimumSize = new Size(600, 430);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            // A two-column, three-row grid: the heading and the details box span both columns, and
            // the buttons share the bottom row. The copy button sits in the fluid column and the
            // close button in the fixed 130-pixel column.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(24) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 65)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
            Label heading = new Label { Text = "설정을 완료하지 못했어요\n아래 원인과 처리 방법을 확인해주세요.", Dock = DockStyle.Fill };
            DpiFonts.Use(heading, 13, FontStyle.Bold);
            root.Controls.Add(heading, 0, 0); root.SetColumnSpan(heading, 2);
            TextBox details = new TextBox { Text = message, ReadOnly = true, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.FromArgb(247, 249, 251), BorderStyle = BorderStyle.FixedSingle, Name = "fullErrorDetails" };
            root.Controls.Add(details, 0, 1); root.SetColumnSpan(details, 2);
            Button copy = new Button { Text = "오류 내용 복사", AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left, Height = 35 };
            // The copy button puts the original message on the clipboard rather than the text box
            // contents. If the clipboard is busy and throws an ExternalException, the copy quietly
            // does nothing.
            copy.Click += delegate { try { Clipboard.SetText(message); } catch (System.Runtime.InteropServices.ExternalException) { } };
            root.Controls.Add(copy, 0, 2);
            Button ok = new Button { Text = "확인", Dock = DockStyle.Bottom, Height = 35, DialogResult = DialogResult.OK };
            root.Controls.Add(ok, 1, 2);
            // The same button is both accept and cancel, so Enter, Esc and a click all close the
            // dialog with DialogResult.OK.
            AcceptButton = ok; CancelButton = ok; Controls.Add(root);
        }
    }
}
