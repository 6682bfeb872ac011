/*
 * The small kit OpenConnectionSettings builds its settings page from: a page root with a heading
 * and a white option card, labels, combo boxes, check boxes, the row that names the display being
 * sent and a bottom action below the card. Every position and size here is a 96-DPI design pixel
 * and none is scaled with Px: the page goes into a DpiDialog, whose DpiLayout records the finished
 * layout as its design and scales all of it to the window's DPI.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace TabletBridge
{
    sealed partial class MainForm : Form
    {
        // The card, in its own coordinates: 760 wide with 24 on either side of the content, and
        // content ending at 560.
        const int CardWidth = 760, CardContentX = 24, CardContentPadding = 24, CardContentBottom = 560;
        // The page around the card: a 24 margin, the heading above the card, and room below the
        // card for the bottom action that OpenConnectionSettings places at 532 (66 high).
        const int PageMargin = 24, CardTop = 108, CardHeight = 412, PageHeight = 622;

        /// <summary>
        /// Tag value that makes BottomAction style a button as the primary (blue) action. Compared
        /// by reference, so no other tag can match it by accident.
        /// </summary>
        static readonly object BtnBlue = new object();

        /// <summary>
        /// The white card that holds a page's option rows at fixed design positions. The rows reach
        /// below the card's visible height, so it scrolls; the margin keeps CardContentPadding below
        /// the last row.
        /// </summary>
        sealed class OptionCard : Panel
        {
            public OptionCard()
            {
                BackColor = Color.White;
                AutoScroll = true;
                AutoScrollMargin = new Size(0, CardContentPadding);
            }
        }

        /// <summary>
        /// A fixed-size page in the wizard's background colour with the heading, a two-line
        /// subtitle and the card below them. The page is not docked: the dialog takes its size
        /// from it.
        /// </summary>
        Control PageRoot(string heading, string detail, out OptionCard card)
        {
            Panel root = new Panel { Location = Point.Empty, Size = new Size(CardWidth + 2 * PageMargin, PageHeight), BackColor = WizardTheme.Background };
            root.Controls.Add(DpiFonts.Use(new Label { Text = heading, AutoSize = true, Location = new Point(PageMargin, 20) }, 15f, FontStyle.Bold));
            root.Controls.Add(new Label { Text = detail, Location = new Point(PageMargin, 58), Size = new Size(CardWidth, 44), ForeColor = WizardTheme.Muted });
            card = new OptionCard { Location = new Point(PageMargin, CardTop), Size = new Size(CardWidth, CardHeight) };
            root.Controls.Add(card);
            return root;
        }

        /// <summary>
        /// A caption above a setting; the overload below places it.
        /// </summary>
        Label Info(string text)
        {
            return new Label { Text = text, AutoSize = true };
        }

        Label Info(string text, int x, int y)
        {
            Label label = Info(text);
            label.Location = new Point(x, y);
            return label;
        }

        /// <summary>
        /// A drop-down list of items with the given one selected. The items stay the values
        /// themselves (SelectedItem gives them back); format only decides the text each one shows.
        /// </summary>
        ComboBox Combo(int x, int y, int width, object[] items, object selected, Func<object, string> format)
        {
            ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(x, y), Width = width, FormattingEnabled = true };
            // Format is raised only while FormattingEnabled is set.
            box.Format += (sender, e) => e.Value = format(e.ListItem);
            box.Items.AddRange(items);
            box.SelectedItem = selected;
            return box;
        }

        /// <summary>
        /// Display text of a value shown in a slot of the given design size. The text needs no
        /// fitting here: the dialog scales the font together with the slot.
        /// </summary>
        static string DpiText(object value, int designSize)
        {
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// A design size, returned as it is: DpiLayout scales the control's bounds once the dialog
        /// is laid out, so scaling here as well would apply the DPI twice. The second argument is
        /// the design slot the size fills (45 is a TrackBar's standard height).
        /// </summary>
        static int DpiText(int value, int designSize)
        {
            return value;
        }

        /// <summary>
        /// A check box placed at design coordinates; unlike the wizard's Check it is not added to
        /// the step content, so the caller adds it where it belongs.
        /// </summary>
        CheckBox Check(string text, int x, int y)
        {
            return new CheckBox { Text = text, AutoSize = true, Location = new Point(x, y) };
        }

        /// <summary>
        /// Adds the row naming the display being sent at the top of the card, above the first
        /// setting: a caption, the summary and a change link ending at the content's right edge.
        /// The link gets no action here; the caller either wires or hides it.
        /// </summary>
        void DisplayRow(OptionCard card, string summary, out Label summaryLabel, out LinkLabel change)
        {
            card.Controls.Add(Info("보낼 화면", CardContentX, 24));
            summaryLabel = new Label { Text = summary, Location = new Point(CardContentX, 50), Size = new Size(CardWidth - CardContentX - CardContentPadding, 44), ForeColor = WizardTheme.Muted };
            card.Controls.Add(summaryLabel);
            change = new LinkLabel { Text = "변경", Location = new Point(CardWidth - CardContentPadding - 56, 24), Size = new Size(56, 20), TextAlign = ContentAlignment.TopRight };
            card.Controls.Add(change);
        }

        /// <summary>
        /// Two lines: the display mode as the display step names it, then the display. The display
        /// is matched as ApplyEvidence matches it. A controlled virtual display that is switched
        /// off between sessions is not among Windows' screens, so it is described instead.
        /// </summary>
        string DisplaySummary()
        {
            DisplayChoice shown = DisplayTopology.GetDisplays().FirstOrDefault(d => d.Device == selectedScreen &&
                (string.IsNullOrEmpty(selectedDisplayId) || d.StableId == selectedDisplayId));
            string mode = extended ? "태블릿용 새 화면" : "PC 화면 표시";
            if (shown != null) return mode + "\n" + shown;
            if (extended && DisplayControl.Installed && DisplayControl.OwnsTarget(selectedDisplayId))
                return mode + "\n태블릿이 연결되면 켜지는 추가 화면";
            return mode + "\n보낼 화면을 아직 고르지 않았어요";
        }

        /// <summary>
        /// Smaller muted text, one line wide to the card's right content edge; callers that need
        /// more lines set the size.
        /// </summary>
        Label Small(string text, int x, int y)
        {
            return DpiFonts.Use(new Label { Text = text, Location = new Point(x, y), Size = new Size(CardWidth - x - CardContentPadding, 20), ForeColor = WizardTheme.Muted }, 9f);
        }

        /// <summary>
        /// A strip under the card, at y in page coordinates and as wide as the card, holding the
        /// button. The button keeps its x in card coordinates, so it lines up with the card's
        /// content, and fills the strip's height. Style sizes buttons for the wizard in Px, so the
        /// design height is set again after it.
        /// </summary>
        Control BottomAction(Button button, int y, int height)
        {
            Style(button, button.Tag == BtnBlue);
            button.Location = new Point(button.Left, 0);
            button.Height = height;
            Panel strip = new Panel { Location = new Point(PageMargin, y), Size = new Size(CardWidth, height) };
            strip.Controls.Add(button);
            return strip;
        }
    }
}
