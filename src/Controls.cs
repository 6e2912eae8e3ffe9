/*
 * Builds the window's custom controls: Tile, a bordered panel for one machine, and StatusLine, a
 * help strip that can double as a progress bar. A Tile is laid out once in its constructor, then
 * filled by Fill (pictures, name, kind, address) and SetDrawers (destination choices), and later
 * switched with SetPage and Open. Clicks and left-button presses on its passive inner controls are
 * relayed as Clicked and PressChanged, so the whole tile behaves like one button. StatusLine keeps
 * the marked text and a level set through Set, and paints both itself in OnPaint.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ShareKIT {
    internal class Tile : Panel {
        public uint Id;
        /// <summary>
        /// Mine chooses the layout: a peer tile gets the trusted box, the corner Mark, the To combo
        /// and the clipboard button, while an own tile gets PropButton in the destination row
        /// instead.
        /// </summary>
        public readonly bool Mine;
        public event EventHandler Clicked;
        public event EventHandler PressChanged;

        /// <summary>
        /// Loads the embedded resource "tiles.&lt;name&gt;.png" and enlarges it by a whole-number
        /// factor; a 32x32 image at scale 2 becomes 64x64. Returns null when no such resource
        /// exists, and the caller owns the new bitmap.
        /// </summary>
        public static Image Picture(string name, int scale) {
            using (Stream stream = typeof(Tile).Assembly.GetManifestResourceStream("tiles." + name + ".png")) {
                if (stream == null)
                    return null;
                using (Image native = Image.FromStream(stream)) {
                    Bitmap bitmap = new Bitmap(native.Width * scale, native.Height * scale);
                    using (Graphics g = Graphics.FromImage(bitmap)) {
                        // Nearest-neighbour keeps each source pixel a sharp square block instead
                        // of blurring it.
                        g.InterpolationMode = InterpolationMode.NearestNeighbor;
                        // Half pixel offset keeps the enlarged grid aligned, so the top and left
                        // rows are not drawn half as wide as the rest.
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        g.DrawImage(native, 0, 0, bitmap.Width, bitmap.Height);
                    }
                    // The bitmap holds its own drawn copy, so it outlives the disposed stream and
                    // source image.
                    return bitmap;
                }
            }
        }

        private readonly Label caption = new Label();
        private readonly Label name = new Label();
        private readonly Label kind = new Label();
        private readonly Label address = new Label();
        private readonly PictureBox picture = new PictureBox();
        private readonly FlowLayoutPanel row = new FlowLayoutPanel();
        public readonly CheckBox TrustedBox = new CheckBox();
        public readonly CheckBox Mark = new CheckBox();
        public readonly Button Button = new Button();
        public readonly Button ClipButton = new Button();
        public readonly Button PropButton = new Button();
        private readonly FlowLayoutPanel buttons = new FlowLayoutPanel();
        private readonly FlowLayoutPanel toRow = new FlowLayoutPanel();
        public readonly ComboBox To = new ComboBox();
        /// <summary>
        /// Slot 0 holds the normal picture and slot 1 an optional alternate; slot 1 stays null when
        /// no alternate resource exists.
        /// </summary>
        private readonly Image[] faces = new Image[2];

        public Tile(bool mine, int width, int scale, ToolTip tips, bool marks = true) {
            Mine = mine;
            Font = SystemFonts.MessageBoxFont;
            Width = width;
            BorderStyle = BorderStyle.FixedSingle;
            Padding = new Padding(4);
            Margin = new Padding(3);
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.ColumnCount = 1;
            layout.AutoSize = true;
            layout.Dock = DockStyle.Fill;
            layout.RowCount = 8;
            for (int r = 0; r < 8; r++)
                layout.RowStyles.Add(r == 5 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            layout.MinimumSize = new Size(width - 10, 0);
            // Equal minimum and maximum widths pin the layout to the tile width less padding and
            // border; a height of 0 leaves the height free.
            layout.MaximumSize = new Size(width - 10, 0);

            foreach (Label d in new[] { caption, name, kind, address }) {
                d.AutoSize = true;
                d.UseMnemonic = false;
                d.Anchor = AnchorStyles.None;
                d.TextAlign = ContentAlignment.MiddleCenter;
                d.Margin = new Padding(0, 1, 0, 1);
            }
            caption.Font = new Font(Font.FontFamily, Font.Size * 0.85f);
            caption.ForeColor = SystemColors.GrayText;
            caption.Text = mine ? Texts.CaptionMe : Texts.CaptionPeer;
            name.Font = new Font(Font, FontStyle.Bold);
            // One line high with an ellipsis, so a long machine name neither widens nor heightens
            // the tile.
            name.MaximumSize = new Size(width - 10, name.PreferredHeight);
            name.AutoEllipsis = true;
            picture.SizeMode = PictureBoxSizeMode.AutoSize;
            picture.Anchor = AnchorStyles.None;
            picture.Margin = new Padding(0, 2, 0, 2);

            row.AutoSize = true;
            row.WrapContents = false;
            row.Anchor = AnchorStyles.None;
            row.Margin = new Padding(0);
            address.Anchor = AnchorStyles.Left;
            TrustedBox.Text = Texts.Trusted;
            TrustedBox.AutoSize = true;
            TrustedBox.Margin = new Padding(6, 0, 0, 0);
            row.Controls.Add(address);
            if (!mine)
                row.Controls.Add(TrustedBox);
            row.Visible = false;
            TrustedBox.Font = Font;
            // Reserving the checkbox height keeps an own tile's address row, which has no
            // checkbox, as tall as a peer's.
            row.MinimumSize = new Size(0, TrustedBox.PreferredSize.Height);

            toRow.AutoSize = true;
            toRow.WrapContents = false;
            toRow.Anchor = AnchorStyles.None;
            toRow.Margin = new Padding(0, 2, 0, 0);
            toRow.Visible = mine;  // others show the row only once it holds a control
            if (mine) {
                PropButton.AutoSize = true;
                PropButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                PropButton.Margin = new Padding(0, 2, 0, 0);
                PropButton.UseVisualStyleBackColor = true;
                toRow.Controls.Add(PropButton);
            }
            else {
                Label toLabel = new Label();
                toLabel.Text = Texts.LabelTo;
                toLabel.AutoSize = true;
                toLabel.Anchor = AnchorStyles.Left;
                toLabel.Margin = new Padding(0, 6, 4, 0);
                To.DropDownStyle = ComboBoxStyle.DropDownList;
                To.Font = Font;
                To.Width = TextRenderer.MeasureText("Downloads-Downloads", Font).Width;  // room for a deduped name
                To.Margin = new Padding(0, 2, 0, 0);
                toRow.Controls.Add(toLabel);
                toRow.Controls.Add(To);
            }
            Button.AutoSize = true;
            Button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Button.Anchor = AnchorStyles.None;
            Button.Margin = new Padding(0, 4, 0, 0);
            Button.UseVisualStyleBackColor = true;
            layout.Controls.Add(caption);
            layout.Controls.Add(picture);
            layout.Controls.Add(name);
            layout.Controls.Add(kind);
            layout.Controls.Add(toRow);
            buttons.AutoSize = true;
            buttons.WrapContents = false;
            buttons.Anchor = AnchorStyles.None;
            buttons.Margin = new Padding(0);
            ClipButton.AutoSize = true;
            ClipButton.Margin = new Padding(4, 4, 0, 0);
            ClipButton.UseVisualStyleBackColor = true;
            ClipButton.Text = Texts.SendClipboard;
            ClipButton.Visible = !mine;
            buttons.Controls.Add(Button);
            buttons.Controls.Add(ClipButton);
            // Explicit cells 6 and 7 skip row 5, the stretching row.
            layout.Controls.Add(buttons, 0, 6);
            layout.Controls.Add(row, 0, 7);
            Controls.Add(layout);

            if (!mine) {    // the corner mark
                Mark.AutoSize = true;
                Mark.Text = "";
                // Placed by hand in the top right corner outside the layout, and brought to the
                // front so the layout does not cover it.
                Mark.Location = new Point(width - 10 - Mark.PreferredSize.Width, 1);
                Controls.Add(Mark);
                Mark.BringToFront();
            }
            if (tips != null) {
                if (!mine)
                    tips.SetToolTip(TrustedBox, Texts.HelpTrusted);
                if (!mine)
                    tips.SetToolTip(Mark, Texts.HelpFace);
                if (!mine)
                    tips.SetToolTip(To, Texts.HelpTo);
                // An own tile shows the details help; a peer shows the face help, or a null tip
                // when marks is false.
                foreach (Control c in new Control[] { this, layout, caption, picture, name, kind })
                    tips.SetToolTip(c, mine ? Texts.HelpDetails : marks ? Texts.HelpFace : null);
            }

            // Buttons, checkboxes and the combo are left out so they keep their own click
            // behaviour.
            foreach (Control c in new Control[] { this, layout, caption, picture, name, kind, address, row }) {
                c.Click += delegate { if (Clicked != null) Clicked(this, EventArgs.Empty); };
                c.MouseDown += delegate(object s, MouseEventArgs a) { if (a.Button == MouseButtons.Left) SetPressed(true); };
                c.MouseUp += delegate(object s, MouseEventArgs a) { if (a.Button == MouseButtons.Left) SetPressed(false); };
                // Losing capture without a matching mouse-up, for instance when focus moves
                // elsewhere, still releases the pressed look.
                c.MouseCaptureChanged += delegate(object s, EventArgs a) { if (!((Control)s).Capture) SetPressed(false); };
            }
        }

        public bool Pressed;
        /// <summary>
        /// Raises PressChanged only on a real change, so a mouse-up followed by the capture loss
        /// reports just once.
        /// </summary>
        private void SetPressed(bool on) {
            if (Pressed == on)
                return;
            Pressed = on;
            if (PressChanged != null)
                PressChanged(this, EventArgs.Empty);
        }

        private int page;
        /// <summary>
        /// p indexes faces, so only 0 or 1 is valid; the call is ignored when there is no alternate
        /// face. page starts at 0, matching the face Fill shows first.
        /// </summary>
        public void SetPage(int p) {
            if (faces[1] == null || p == page)
                return;
            page = p;
            picture.Image = faces[p];
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // The picture box lets go of the image before the faces are disposed, so it never
                // paints a disposed image.
                picture.Image = null;
                foreach (Image face in faces)
                    if (face != null) face.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a peer-style tile without tooltips that shows only a blank picture and a message.
        /// The regular font and the zero maximum height let the words wrap over several lines, and
        /// every other part is hidden.
        /// </summary>
        public static Tile Invitation(int width, int scale, string words) {
            Tile tile = new Tile(false, width, scale, null);
            tile.picture.Image = tile.faces[0] = Picture("blank", scale);
            tile.name.Font = tile.Font;
            tile.name.MaximumSize = new Size(width - 10, 0);
            tile.name.Text = words;
            tile.kind.Visible = false;
            tile.buttons.Visible = false;
            tile.toRow.Visible = false;
            tile.Mark.Visible = false;
            return tile;
        }
        public void Fill(string machineName, int kindIndex, string pictureName, string addressText, int scale) {
            picture.Image = faces[0] = Picture(pictureName, scale);
            // The alternate face is the same name with "2" appended; it is null when that resource
            // is missing, which disables SetPage.
            faces[1] = Picture(pictureName + "2", scale);
            name.Text = machineName;
            // kindIndex must be a valid index into Wire.KindLabels.
            kind.Text = Wire.KindLabels[kindIndex];
            address.Text = addressText;
        }
        /// <summary>
        /// Selects pick if it is in the list, otherwise the first entry: for
        /// {"Desktop","Downloads"} with pick "Music", IndexOf gives -1 and Math.Max makes it 0. An
        /// empty list leaves nothing selected and hides the row.
        /// </summary>
        public void SetDrawers(string[] drawers, string pick) {
            To.Items.Clear();
            foreach (string d in drawers)
                To.Items.Add(d);
            if (drawers.Length > 0)
                To.SelectedIndex = Math.Max(0, Array.IndexOf(drawers, pick));
            toRow.Visible = drawers.Length > 0;
        }
        public bool Open {
            get { return row.Visible; }
            set { row.Visible = value; }
        }
    }


    /// <summary>The help strip at the bottom of the window, in the role of a status bar.
    /// It shows a line of text and, while a transfer runs, how far it has come,
    /// by filling itself up like a progress bar.</summary>
    internal class StatusLine : Control {
        public StatusLine() {
            // The control paints everything itself and is double buffered against flicker;
            // ResizeRedraw repaints it whole after a resize, since the text is centred.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardDoubleClick | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = new Font(SystemFonts.MessageBoxFont.FontFamily, SystemFonts.MessageBoxFont.Size * 0.85f);
            Height = Font.Height + 10;   // snugly around one small line of text
            AccessibleName = "Status";
            Name = "status";
            Margin = new Padding(3, 4, 3, 4);
        }

        private string text = "";
        private double level = -1;   // -1: no level shown

        ///<summary>Called whenever either value changes: the text shown, and the level,
        ///a fraction from 0 to 1 of how far the current transfer has come, or -1 hiding the bar.</summary>
        public void Set(string newText, double newLevel) {
            // Unchanged values skip the repaint. A null text compared with "" counts as a change
            // once, then is stored as "".
            if (newText == text && newLevel == level) return;
            text = newText ?? "";
            // The field keeps the marked text for painting, while Text gets the form from
            // Wire.Unmark.
            Text = Wire.Unmark(text, int.MaxValue);   // plain for anyone asking by UI element
            level = newLevel;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Rectangle r = ClientRectangle;
            g.Clear(SystemColors.Control);
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            // Trim the marked text until it fits the room.
            int room = r.Width - 8;
            // Wire.FitMarked gets a test that measures a candidate on one line with unbounded
            // width and accepts it when it fits the client width less 8.
            string shown = Wire.FitMarked(text, s => TextRenderer.MeasureText(g, s, Font, new Size(int.MaxValue, r.Height), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width <= room);
            if (level < 0) {
                TextRenderer.DrawText(g, shown, Font, r, SystemColors.ControlText, flags);
                return;
            }
            // One pixel smaller in each direction so the outline drawn by DrawRectangle stays
            // inside the client area.
            Rectangle fill = new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1);
            g.FillRectangle(SystemBrushes.Window, fill);
            // Levels above 1 are clamped, and the width is truncated: a fill 199 wide at level 0.5
            // gives 99.
            int filled = (int)(fill.Width * Math.Min(1.0, level));
            Rectangle done = new Rectangle(fill.X, fill.Y, filled, fill.Height);
            Color hi = SystemColors.Highlight, bg = SystemColors.Window;
            // One third highlight and two thirds window colour gives a light tint that keeps the
            // text readable; highlight (0,120,215) on white (255,255,255) gives (170,210,241).
            using (SolidBrush b = new SolidBrush(Color.FromArgb((hi.R + 2 * bg.R) / 3, (hi.G + 2 * bg.G) / 3, (hi.B + 2 * bg.B) / 3)))
                g.FillRectangle(b, done);
            g.DrawRectangle(SystemPens.ControlDark, fill);
            // The text is drawn over both the filled and empty parts, using the window text colour
            // that suits the light background.
            TextRenderer.DrawText(g, shown, Font, fill, SystemColors.WindowText, flags);
        }
    }
}
