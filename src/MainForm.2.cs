/*
 * Main window of a peer-to-peer file sender: it shows this machine and each discovered peer as
 * tiles, takes files by dialog, drop or clipboard, and shows incoming offers, progress, status and
 * a transfer history. Engine events arrive on other threads and are marshalled onto the UI thread
 * through Ui, while user actions are handed to the engine's own thread through engine.Post, often
 * coming back through Ui with a result. Fit recomputes the window size on every layout so height
 * follows the content and only width is left to the user. A 100 ms timer (40 ms while a tile
 * animates) expires hints, blinks the offer heading and advances tile pictures. Selection of
 * several peers holds a send until the ask box is answered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ShareKIT
{
    internal class MainForm : Form
    {
        /// <summary>
        /// Entries kept in the Transfer History list; the oldest are removed beyond this count.
        /// </summary>
        const int HistoryMax = 20;
        /// <summary>
        /// System-menu command message and the id given to the appended About item; WndProc
        /// compares the masked wParam against SysAbout.
        /// </summary>
        const int WmSysCommand = 0x0112, SysAbout = 0x100;
        /// <summary>
        /// SetWindowPos flags used when raising the window for an offer: no move, no size, no
        /// activation.
        /// </summary>
        const uint FlashRaise = 0x13;

        readonly Engine engine;
        readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// scale is 1 or 2 from the screen DPI; tileWidth is the common width of every tile, fixed
        /// once in the constructor.
        /// </summary>
        readonly int scale, tileWidth;
        readonly TableLayoutPanel root, grid;
        readonly Panel tilesView;
        /// <summary>
        /// The tile for this machine, rebuilt by BuildTiles; null until the first rebuild, which
        /// NetworkLabel checks.
        /// </summary>
        Tile me;
        /// <summary>
        /// Peer tiles only, in peer order; OnDrop hit-tests against these, while grid also holds
        /// the own tile or the invitation.
        /// </summary>
        readonly List<Tile> peerTiles = new List<Tile>();
        /// <summary>
        /// Last peer list from the engine; replaced as a whole on PeersChanged.
        /// </summary>
        List<Peer> peers = new List<Peer>();
        /// <summary>
        /// Ids of peers whose mark is checked; pruned to live peers and emptied when fewer than two
        /// peers exist.
        /// </summary>
        readonly List<uint> selected = new List<uint>();
        readonly GroupBox askBox = new GroupBox(), offerBox = new GroupBox();
        readonly Label askText = new Label();
        /// <summary>
        /// True while the ask box waits for an answer; new sends beep and are refused until it
        /// clears.
        /// </summary>
        bool askUp;
        readonly Label offerHead = new Label(), offerText = new Label();
        readonly StatusLine status;
        readonly TableLayoutPanel statusRow = new TableLayoutPanel();
        readonly Button openButton = new Button();
        /// <summary>
        /// Width of the status line with the open button hidden; the line shrinks by the button's
        /// width when it appears.
        /// </summary>
        int statusWidth;
        /// <summary>
        /// openFile is the last received file's path; openFor is the status text at that moment, so
        /// the open button shows only while that text is still current.
        /// </summary>
        string openFile, openFor;
        readonly TableLayoutPanel details = new TableLayoutPanel();
        readonly TextBox nameBox = new TextBox(), portBox = new TextBox(), dirBox = new TextBox();
        readonly Label shareText = new Label();
        readonly GroupBox checkBox = new GroupBox();
        readonly Label checkReport = new Label();
        /// <summary>
        /// Whether the network check report is visible; drives the own tile's button label.
        /// </summary>
        bool reportShown;
        /// <summary>
        /// Bold font shared by every toggled button label, built once from the form font.
        /// </summary>
        Font hideFont;
        readonly GroupBox historyBox = new GroupBox();
        readonly ListBox history = new ListBox();
        readonly Timer timer = new Timer();

        /// <summary>
        /// The status text shown when no hint or progress overrides it; IdentityChanged compares
        /// against this exact string.
        /// </summary>
        string statusText = "Drop files on a machine to send them";
        /// <summary>
        /// Current incoming offer text, or null when none is pending; non-null hides the status
        /// row.
        /// </summary>
        string offer;
        /// <summary>
        /// Transfer percentage, or -1 when no transfer runs; the status bar and the quit guard test
        /// for &gt;= 0.
        /// </summary>
        int progress = -1;
        /// <summary>
        /// A short message that overrides the status until hintUntil, one second after SetHint.
        /// </summary>
        string hint; DateTime hintUntil;
        /// <summary>
        /// detailsOn mirrors the saved Details preference; quitArmed is set by the first close
        /// during a transfer.
        /// </summary>
        bool detailsOn, quitArmed;
        /// <summary>
        /// userWidth is the width the user last dragged to (0 until then, which leaves the content
        /// width); resizeFrom is the width when the drag began.
        /// </summary>
        int userWidth, resizeFrom;
        /// <summary>
        /// resizing is true during a user drag; fitting guards OnLayout against re-entering Fit
        /// when Fit itself changes sizes.
        /// </summary>
        bool resizing, fitting;
        /// <summary>
        /// Millisecond clock passed to the look pages so tile animation frames depend on elapsed
        /// time, not on tick count.
        /// </summary>
        readonly System.Diagnostics.Stopwatch lookClock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// The second last used to colour the offer heading; Blink skips work until the second
        /// changes.
        /// </summary>
        int blinkSecond = -1;

        public MainForm(Engine e)
        {
            engine = e;
            Text = "ShareKIT 1.0 - PostcardWare";
            Icon = Program.AppIcon();
            // Fit() sizes the window itself.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = SystemFonts.MessageBoxFont;
            hideFont = new Font(Font, FontStyle.Bold);
            AllowDrop = true;

            using (Graphics g = CreateGraphics())
                scale = g.DpiX >= 144f ? 2 : 1;
            // Base width from the tile picture plus 40 px of margin, e.g. 104 at scale 1; then
            // widened so the widest sample address, URL and invitation line fit with 24 px to
            // spare.
            tileWidth = 64 * scale + 40;
            foreach (string s in new[] { "192.168.100.200 : 65535",
                "http://255.255.255.255:65535", "Run ShareKIT there, or open" })
                tileWidth = Math.Max(tileWidth,
                    TextRenderer.MeasureText(s, Font).Width + 24);
            // Throw-away controls measure the two send buttons side by side and the "Send to:"
            // label beside a drawer name, so tile rows never wrap; 10 px and the 4 px gaps are
            // added around them.
            using (Button a = new Button()) using (Button b = new Button())
            using (Label l = new Label())
            {
                a.Font = b.Font = l.Font = Font;
                a.AutoSize = b.AutoSize = l.AutoSize = true;
                a.Text = "Send file(s)"; b.Text = "Send Clipboard"; l.Text = "Send to:";
                tileWidth = Math.Max(tileWidth,
                    10 + Math.Max(a.PreferredSize.Width + 4 + b.PreferredSize.Width,
                        l.PreferredSize.Width + 4
                        + TextRenderer.MeasureText("Downloads-Downloads", Font).Width));
            }
            KeyPreview = true;
            // With KeyPreview on, Ctrl+Q reaches the form from any focused child; Close runs
            // OnClosing, so a running transfer still needs a second quit.
            KeyDown += (s, a) =>
            {
                if (a.KeyData == (Keys.Q | Keys.Control))	// the same cancel: Quit can ask too
                {
                    a.SuppressKeyPress = true;
                    Close();
                }
            };

            root = new TableLayoutPanel();
            root.ColumnCount = 1;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.AutoSize = true;
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(6);

            grid = new TableLayoutPanel();
            grid.ColumnCount = 2;
            grid.AutoSize = true;
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            grid.Margin = new Padding(0);
            tilesView = new Panel();
            tilesView.AutoScroll = true;
            tilesView.Anchor = AnchorStyles.Top;
            tilesView.Controls.Add(grid);
            // When the tile grid changes size, the form lays out again so Fit can resize the
            // window; skipped while Fit is running to avoid a layout loop.
            grid.SizeChanged += (s, a) => { if (!fitting) PerformLayout(); };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            BuildOffer();
            BuildAsk();

            status = new StatusLine();
            status.Dock = DockStyle.Fill;
            // The status line spans the two tile columns plus spacing, e.g. 2 × 104 + 12 = 220 px
            // at the narrowest.
            statusWidth = 2 * tileWidth + 12;
            status.Width = statusWidth;
            status.Margin = new Padding(0);
            tips.SetToolTip(status, "");
            // A single click during a transfer only shows a one-second hint; cancelling needs the
            // double-click below.
            status.Click += (s, a) =>
            {
                if (progress >= 0) SetHint("DOUBLE-CLICK TO CANCEL");
            };
            // Cancel runs on the engine thread; a double-click outside a transfer does nothing.
            status.DoubleClick += (s, a) => { if (progress >= 0) engine.Post(engine.Cancel); };
            BuildStatusRow();
            BuildDetails();
            BuildCheck();

            // Controls stack top to bottom in this order in the single-column root; hidden ones
            // take no room.
            root.Controls.Add(offerBox);
            root.Controls.Add(askBox);
            root.Controls.Add(statusRow);
            root.Controls.Add(tilesView);
            root.Controls.Add(details);
            root.Controls.Add(historyBox);
            root.Controls.Add(checkBox);
            Controls.Add(root);

            // Only file drops are accepted; other data shows the no-drop cursor.
            DragEnter += (s, a) => a.Effect = a.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            DragDrop += OnDrop;
            FormClosing += OnClosing;
            ResizeBegin += (s, a) => { resizing = true; resizeFrom = Width; };
            // A drag that ends at a different width becomes the width Fit keeps; a plain move
            // leaves userWidth unchanged.
            ResizeEnd += (s, a) =>
            {
                resizing = false;
                if (Width != resizeFrom) userWidth = Width;
            };
            // Once the window is visible, discovery is marked changed on the engine thread, which
            // prompts a fresh peer update.
            Shown += (s, a) => engine.Post(() => engine.Discover.Changed = true);

            engine.StatusChanged += t => Ui(() => { statusText = t; ShowStatus(); });
            // Remembering the current status with the path lets ShowStatus show the open button
            // only until another status replaces that line.
            engine.FileReceived += path => Ui(() => { openFile = path; openFor = statusText; ShowStatus(); });
            engine.ClipReceived += text => Ui(() =>
            {
                // Setting the clipboard can fail when another program holds it open; the failure
                // only changes the status.
                try { Clipboard.SetText(text); }
                catch (Exception) { statusText = "The clipboard could not be used"; ShowStatus(); }
            });
            engine.OfferChanged += t => Ui(() => ShowOffer(t));
            engine.ProgressChanged += p => Ui(() => SetProgress(p));
            engine.HistoryAdded += t => Ui(() => AddHistory(t));
            engine.PeersChanged += list => Ui(() => { peers = list; BuildTiles(); });
            engine.IdentityChanged += () => Ui(() =>
            {
                BuildTiles(); FillDetails();
                // Only the two idle messages are replaced, so an error or transfer message is not
                // overwritten by an address change.
                if (statusText == "Drop files on a machine to send them"
                    || statusText == "No address yet - others may not see this one")
                {
                    statusText = engine.Discover.OwnAddress != 0
                        ? "Drop files on a machine to send them"
                        : "No address yet - others may not see this one";
                    ShowStatus();
                }
            });

            // Starting without an own address shows the warning from the first paint instead of
            // waiting for IdentityChanged.
            if (engine.Discover.OwnAddress == 0) statusText = "No address yet - others may not see this one";
            detailsOn = engine.Prefs.Details;
            // Fill the fields before building tiles, then apply the details state that depends on
            // the tiles, then paint the status.
            FillDetails(); BuildTiles(); ApplyDetails(); ShowStatus();

            timer.Interval = 100;
            timer.Tick += (s, a) => Tick();
            timer.Start();
        }

        /// <summary>
        /// Runs m later on the UI thread; calls arriving before the handle exists or after disposal
        /// are dropped, and the exception BeginInvoke raises when the handle disappears in between
        /// is swallowed.
        /// </summary>
        void Ui(MethodInvoker m)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(m); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Fit changes control and window sizes, which raise layout again; the fitting flag lets
        /// those nested passes reach only the base layout.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (fitting) return;
            fitting = true;
            try { Fit(e); } finally { fitting = false; }
        }

        // The page fits the work area: the tiles scroll when they are too tall.
        void Fit(LayoutEventArgs e)
        {
            var work = Screen.FromControl(this).WorkingArea;
            Size gridWant = grid.GetPreferredSize(Size.Empty);
            // Extra height the window would need beyond the work area if the tiles view showed the
            // whole grid: the root's window height, with the tiles view's current height swapped
            // for the grid's, minus the usable height less 2 px.
            int extra = SizeFromClientSize(root.GetPreferredSize(Size.Empty)).Height
                + gridWant.Height - tilesView.Height - (work.Height - 2);
            // Example: work area 1000, window 900 with the view at 300, grid wanting 500: extra =
            // 900 + 500 − 300 − 998 = 102, so the view gets 398 px and a scroll bar; it never
            // drops below 120 px or the grid's own height if smaller.
            tilesView.Size = extra <= 0 ? gridWant : new Size(
                gridWant.Width + SystemInformation.VerticalScrollBarWidth,
                Math.Max(gridWant.Height - extra, Math.Min(gridWant.Height, 120)));
            Size want = root.GetPreferredSize(Size.Empty);
            Size frame = SizeFromClientSize(want);
            root.PerformLayout();

            Size before = Size;
            // The minimum is cleared before the new maximum is set and then set to the frame, so
            // both height bounds end at the content height: height is pinned, width may range up
            // to the virtual screen.
            MinimumSize = Size.Empty;
            MaximumSize = new Size(Math.Max(frame.Width, SystemInformation.VirtualScreen.Width), frame.Height);
            MinimumSize = frame;
            // While dragging the current width is kept; otherwise the last user width, never
            // narrower than the content.
            Size = new Size(Math.Max(frame.Width, resizing ? Width : userWidth), frame.Height);
            // Children are laid out again only when the window size actually changed.
            if (Size != before) base.OnLayout(e);
            // Growth is room on the screen too: a window taller than the desk
            // is unreachable.
            if (!resizing && Bottom > work.Bottom)
                Top = Math.Max(work.Top, work.Bottom - Height);
        }

        [DllImport("user32.dll")] static extern IntPtr GetSystemMenu(IntPtr window, bool revert);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool AppendMenu(IntPtr menu, uint flags, UIntPtr id, string text);
        [DllImport("user32.dll")] static extern bool FlashWindowEx(ref FlashInfo info);
        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int w, int h, uint flags);

        /// <summary>
        /// Field order and types follow the Win32 FLASHWINFO structure; Size must hold the
        /// structure's byte size before the call.
        /// </summary>
        struct FlashInfo
        {
            public uint Size;
            public IntPtr Window;
            public uint Flags;
            public uint Count;
            public uint Timeout;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Passing false returns the window's own system menu for editing, to which a separator
            // and the About item are appended.
            IntPtr menu = GetSystemMenu(Handle, false);
            AppendMenu(menu, 0x800, UIntPtr.Zero, null);			// separator
            AppendMenu(menu, 0, (UIntPtr)(uint)SysAbout, "About ShareKIT...");
        }

        protected override void WndProc(ref Message m)
        {
            // The low four bits of a system command's wParam are used by the system, so they are
            // masked off before comparing with the About id.
            if (m.Msg == WmSysCommand && ((m.WParam.ToInt64() & 0xFFF0) == SysAbout))
            {
                About();
                return;
            }
            base.WndProc(ref m);
            // After default processing, the non-client hit test result is remapped: top and bottom
            // edges turn into a plain border and the four corners into the left or right edge, so
            // dragging changes width only.
            if (m.Msg != 0x84) return;
            int hit = m.Result.ToInt32();
            if (hit == 12 || hit == 15) m.Result = (IntPtr)18;		// no vertical growth
            else if (hit == 13 || hit == 16) m.Result = (IntPtr)10;
            else if (hit == 14 || hit == 17) m.Result = (IntPtr)11;
        }

        void BuildOffer()
        {
            offerBox.Text = "";
            offerBox.AutoSize = true;
            offerBox.Dock = DockStyle.Fill;
            offerBox.Visible = false;
            var inner = new TableLayoutPanel();
            inner.ColumnCount = 3;
            inner.AutoSize = true;
            inner.Dock = DockStyle.Fill;
            // Three equal columns centre the Accept, Always and Decline buttons under the text.
            for (int c = 0; c < 3; c++) inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            offerText.AutoSize = true;
            // Mnemonics are off so an ampersand in a file or machine name is shown instead of
            // underlining the next letter.
            offerText.UseMnemonic = false;
            offerText.Anchor = AnchorStyles.None;
            offerText.TextAlign = ContentAlignment.MiddleCenter;
            offerText.Margin = new Padding(3, 0, 3, 6);
            offerHead.AutoSize = true;
            offerHead.UseMnemonic = false;
            offerHead.Anchor = AnchorStyles.None;
            offerHead.TextAlign = ContentAlignment.MiddleCenter;
            offerHead.Margin = new Padding(3, 3, 3, 0);
            // The heading uses the form font at 85 % size; Blink later alternates its colour.
            offerHead.Font = new Font(Font.FontFamily, Font.Size * 0.85f);
            var wrap = new TableLayoutPanel();
            wrap.ColumnCount = 1;
            wrap.AutoSize = true;
            wrap.Dock = DockStyle.Fill;
            wrap.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            wrap.Controls.Add(offerHead, 0, 0);
            wrap.Controls.Add(offerText, 0, 1);
            wrap.Controls.Add(inner, 0, 2);
            inner.Margin = new Padding(0);
            string[] labels = { "Accept", "Always", "Decline" };
            string[] tipTexts = { "Saves the file and the rest of this drop in Receive to",
                              "Accepts this file and all later ones from that machine",
                              "Refuses the file and the rest of this drop" };
            MethodInvoker[] acts = { engine.Accept, engine.Always, engine.Decline };
            for (int c = 0; c < 3; c++)
            {
                var b = new Button();
                b.Text = labels[c];
                b.AutoSize = true;
                b.Anchor = AnchorStyles.None;
                b.UseVisualStyleBackColor = true;
                // The action is copied into a local per iteration so each button's handler posts
                // its own engine method.
                MethodInvoker f = acts[c];
                b.Click += delegate { engine.Post(() => f()); };
                tips.SetToolTip(b, tipTexts[c]);
                inner.Controls.Add(b, c, 0);
            }
            offerBox.Controls.Add(wrap);
        }

        void BuildAsk()
        {
            askBox.AutoSize = true;
            askBox.Dock = DockStyle.Fill;
            askBox.Visible = false;
            var inner = new TableLayoutPanel();
            inner.ColumnCount = 3;
            inner.AutoSize = true;
            inner.Dock = DockStyle.Fill;
            for (int c = 0; c < 3; c++) inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            askText.AutoSize = true;
            askText.Anchor = AnchorStyles.None;
            askText.TextAlign = ContentAlignment.MiddleCenter;
            askText.Margin = new Padding(3, 3, 3, 6);
            var wrap = new TableLayoutPanel();
            wrap.ColumnCount = 1;
            wrap.AutoSize = true;
            wrap.Dock = DockStyle.Fill;
            wrap.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            wrap.Controls.Add(askText, 0, 0);
            wrap.Controls.Add(inner, 0, 1);
            inner.Margin = new Padding(0);
            // The button index is passed to Answer: 0 for All, 1 for Only this one, 2 for Cancel.
            string[] labels = { "All", "Only this one", "Cancel" };
            for (int c = 0; c < 3; c++)
            {
                var b = new Button();
                b.Text = labels[c];
                b.AutoSize = true;
                b.Anchor = AnchorStyles.None;
                b.UseVisualStyleBackColor = true;
                int which = c;
                b.Click += (s, a) => Answer(which);
                inner.Controls.Add(b, c, 0);
            }
            askBox.Controls.Add(wrap);
        }

        void ShowAsk()
        {
            // Count of selected machines other than the target, e.g. 3 selected gives "the 2
            // selected machines"; with one or none selected the singular wording is used.
            int others = selected.Count > 1 ? selected.Count - 1 : 1;
            askText.Text = others == 1
                ? "Send to the selected machine too?"
                : "Send to the " + others + " selected machines too?";
            askUp = true;
            askBox.Visible = true;
        }

        void HideAsk()
        {
            askUp = false;
            askBox.Visible = false;
        }

        // All: the held files go to every other selected machine.
        void Answer(int which)
        {
            HideAsk();
            // Cancel drops the held batch on the engine thread and sends nothing.
            if (which == 2) { engine.Post(engine.DropHeld); return; }
            // All releases the batch to every selected id; Only this one releases with an empty
            // list, so only the first target gets it.
            uint[] more = which == 0 ? selected.ToArray() : new uint[0];
            engine.Post(() =>
            {
                engine.Release(more);
                // The receiver state is read on the engine thread, then the status is set back on
                // the UI thread.
                if (engine.Receiver.State != RecvState.Idle)
                    Ui(() => { statusText = "Queued until the incoming file is done"; ShowStatus(); });
            });
        }

        Label FieldLabel(string text)
        {
            // Right-anchored so each label sits against the field in the next column.
            return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Right };
        }

        void BuildDetails()
        {
            var box = new GroupBox();
            box.Text = "This Machine";
            box.Font = new Font(Font, FontStyle.Bold);
            box.AutoSize = true;
            box.Dock = DockStyle.Fill;
            var grid = new TableLayoutPanel();
            grid.ColumnCount = 3;
            grid.AutoSize = true;
            grid.Dock = DockStyle.Fill;
            grid.Font = Font;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            nameBox.Dock = DockStyle.Fill;
            nameBox.AccessibleName = "My name:";
            nameBox.Name = "name";
            nameBox.MaxLength = 30;
            tips.SetToolTip(nameBox, "The name other machines see - press Enter to apply");
            // Enter applies the name; the text is copied on the UI thread before posting so the
            // engine does not read the text box.
            nameBox.KeyDown += (s, a) =>
            {
                if (a.KeyCode != Keys.Return) return;
                a.SuppressKeyPress = true;
                string name = nameBox.Text;
                engine.Post(() => engine.SetName(name));
            };
            var machine = new Label();
            machine.Text = Wire.KindLabels[0];
            machine.AutoSize = true;
            machine.Anchor = AnchorStyles.Left;
            portBox.Width = TextRenderer.MeasureText("0000000", Font).Width;
            portBox.Anchor = AnchorStyles.Left;
            portBox.AccessibleName = "Port:";
            portBox.Name = "port";
            tips.SetToolTip(portBox, "The port for incoming files - press Enter to apply");
            portBox.KeyDown += (s, a) =>
            {
                if (a.KeyCode != Keys.Return) return;
                a.SuppressKeyPress = true;
                uint port;
                // The text must parse, lie in 1 to 65535 and not be 8485; on failure the box is
                // reset to the port in effect.
                if (!Wire.ParseUlong(portBox.Text.Trim(), out port) || port < 1 || port > 65535 || port == 8485)
                {
                    statusText = "The port must be 1 to 65535, but not 8485";
                    portBox.Text = engine.Port.ToString();
                    ShowStatus();
                    return;
                }
                int number = (int)port;
                // After SetPort the engine's port is read back and shown, so the box reflects the
                // port actually in use even if the engine keeps the old one.
                engine.Post(() =>
                {
                    engine.SetPort(number);
                    int now = engine.Port;
                    Ui(() => portBox.Text = now.ToString());
                });
            };
            dirBox.Dock = DockStyle.Fill;
            dirBox.AccessibleName = "Receive to:";
            dirBox.Name = "receive";
            tips.SetToolTip(dirBox, "Received files are saved in this drawer");
            dirBox.KeyDown += (s, a) =>
            {
                if (a.KeyCode != Keys.Return) return;
                a.SuppressKeyPress = true;
                string dir = dirBox.Text.Trim();
                // An empty entry restores the saved folder instead of posting it.
                if (dir.Length == 0) { dirBox.Text = engine.Prefs.ReceiveDir; return; }
                engine.Post(() => engine.SetReceiveDir(dir));
            };
            var pick = new Button();
            pick.Text = "...";
            pick.AutoSize = false;
            // The button is sized by hand: its text width plus 20 px and the text box height plus
            // 2 px, so it lines up with the folder field.
            pick.Size = new Size(TextRenderer.MeasureText("...", Font).Width + 20,
                dirBox.PreferredHeight + 2);
            pick.Anchor = AnchorStyles.Left;		// next to the TEXT, not the table edge
            pick.UseVisualStyleBackColor = true;
            tips.SetToolTip(pick, "Received files are saved in this drawer");
            pick.Click += delegate
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Where received files go";
                    // The browser starts at the folder typed in the box, and the chosen folder is
                    // written back to the box and posted as the new receive folder.
                    dlg.SelectedPath = dirBox.Text;
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    dirBox.Text = dlg.SelectedPath;
                    string dir = dlg.SelectedPath;
                    engine.Post(() => engine.SetReceiveDir(dir));
                }
            };
            grid.Controls.Add(FieldLabel("My name:"), 0, 0);
            grid.Controls.Add(nameBox, 1, 0);
            grid.SetColumnSpan(nameBox, 2);
            var portLine = new TableLayoutPanel();		// "(ShareKIT)  Port:  8485"
            portLine.ColumnCount = 3;
            portLine.AutoSize = true;
            portLine.Dock = DockStyle.Fill;
            portLine.Margin = new Padding(0);
            portLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            portLine.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            portLine.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            portLine.Controls.Add(machine, 0, 0);
            portLine.Controls.Add(FieldLabel("Port:"), 1, 0);
            portLine.Controls.Add(portBox, 2, 0);
            grid.Controls.Add(FieldLabel("Machine:"), 0, 1);
            grid.Controls.Add(portLine, 1, 1);
            grid.SetColumnSpan(portLine, 2);
            grid.Controls.Add(FieldLabel("Receive to:"), 0, 2);
            grid.Controls.Add(dirBox, 1, 2);
            grid.Controls.Add(pick, 2, 2);
            shareText.AutoSize = true;
            shareText.UseMnemonic = false;
            shareText.Anchor = AnchorStyles.None;
            shareText.TextAlign = ContentAlignment.MiddleCenter;
            shareText.Margin = new Padding(3, 8, 3, 3);
            grid.Controls.Add(shareText, 0, 3);
            grid.SetColumnSpan(shareText, 3);
            box.Controls.Add(grid);
            details.ColumnCount = 1;
            details.AutoSize = true;
            details.Dock = DockStyle.Fill;
            details.Controls.Add(box);
            historyBox.Text = "Transfer History";
            historyBox.Font = new Font(Font, FontStyle.Bold);
            history.Font = Font;
            historyBox.Dock = DockStyle.Top;
            // Room for six list items plus 30 px of frame; IntegralHeight off keeps that exact
            // height.
            historyBox.Height = history.ItemHeight * 6 + 30;
            history.Dock = DockStyle.Fill;
            history.IntegralHeight = false;
            history.HorizontalScrollbar = true;
            historyBox.Controls.Add(history);
        }

        void BuildCheck()
        {
            var grid = new TableLayoutPanel();
            grid.ColumnCount = 1;
            grid.AutoSize = true;
            grid.Dock = DockStyle.Fill;
            grid.Font = Font;
            checkReport.AutoSize = true;
            checkReport.UseMnemonic = false;
            checkReport.Anchor = AnchorStyles.None;
            checkReport.TextAlign = ContentAlignment.MiddleCenter;
            checkReport.Margin = new Padding(3, 6, 3, 3);
            grid.Controls.Add(checkReport);
            checkBox.Text = "Check Network";
            checkBox.Font = new Font(Font, FontStyle.Bold);
            checkBox.AutoSize = true;
            checkBox.Dock = DockStyle.Fill;
            checkBox.Controls.Add(grid);
            // Hidden until a report has been produced by CheckClicked.
            checkBox.Visible = false;
        }

        /// <summary>
        /// Toggles the network report: a shown report is hidden at once; otherwise the check runs
        /// on the engine thread and its text is shown through Ui.
        /// </summary>
        void CheckClicked()
        {
            if (reportShown)
            {
                checkBox.Visible = false;
                reportShown = false;
                NetworkLabel();
                return;
            }
            engine.Post(() =>
            {
                string report = engine.CheckNetwork();
                Ui(() =>
                {
                    checkReport.Text = report;
                    checkBox.Visible = true;
                    reportShown = true;
                    NetworkLabel();
                });
            });
        }

        void NetworkLabel()
        {
            // Before the first BuildTiles there is no own tile whose button could be relabelled.
            if (me == null) return;
            ToggleLabel(me.Button, reportShown, "Check Network", "Hide Network");
            tips.SetToolTip(me.Button, reportShown
                ? "Hides the report below"
                : "Checks whether this machine can be seen and reached");
        }

        // The page labels carry their own state: bold while the panel is up.
        void ToggleLabel(Button b, bool hide, string off, string on)
        {
            b.Text = hide ? on : off;
            // A null font lets the button fall back to its parent's font.
            b.Font = hide ? hideFont : null;
        }

        void FillDetails()
        {
            // Focused boxes are skipped so an edit in progress is not overwritten; the name shows
            // the saved name, or the engine's name when none is saved.
            if (!nameBox.Focused) nameBox.Text = engine.Prefs.Name.Length > 0 ? engine.Prefs.Name : engine.Name;
            if (!portBox.Focused) portBox.Text = engine.Port.ToString();
            if (!dirBox.Focused) dirBox.Text = engine.Prefs.ReceiveDir;
            uint own = engine.Discover.OwnAddress;
            // The browser hint needs a known own address; with address 0 it is hidden.
            shareText.Visible = own != 0;
            if (own != 0)
                shareText.Text = "Another computer without ShareKIT? Open\nhttp://"
                    + Discover.Address(own) + ":" + engine.Port + " in its web browser.";
        }

        // Every tooltip on a tile, a dropped child included: they are the
        // window's, and a stale balloon must not outlive its page.
        void Untip(Control c)
        {
            foreach (Control child in c.Controls) Untip(child);
            tips.SetToolTip(c, null);
        }

        void BuildTiles()
        {
            grid.SuspendLayout();
            // The old controls are copied out, removed, untipped and disposed, so no handler or
            // tooltip of a previous tile stays alive.
            Control[] old = new Control[grid.Controls.Count];
            grid.Controls.CopyTo(old, 0);
            grid.Controls.Clear();
            foreach (Control c in old) { Untip(c); c.Dispose(); }
            grid.RowStyles.Clear();
            peerTiles.Clear();
            // Selection survives a rebuild only for peers still present, and is cleared when fewer
            // than two peers remain.
            selected.RemoveAll(id => peers.Find(p => p.Id == id) == null);
            if (peers.Count < 2) selected.Clear();		// n/a on 1 or nobody

            // The own tile's line shows "address : port", or "no address : port" when no address
            // is known.
            string line = engine.Discover.OwnAddress != 0
                ? Discover.Address(engine.Discover.OwnAddress) + " : " + engine.Port
                : "no address : " + engine.Port;
            me = new Tile(true, tileWidth, scale, tips, true);
            me.Fill(engine.Name, 0, Wire.PictureOf(0, 0), line, scale);
            me.PressChanged += (s, a) => UpdateLooks();
            ToggleLabel(me.PropButton, detailsOn, "Properties", "Hide Properties");
            tips.SetToolTip(me.PropButton, "Shows or hides the settings of this machine");
            me.PropButton.Click += (s, a) => ToggleDetails();
            NetworkLabel();
            me.Button.Click += (s, a) => CheckClicked();
            // Clicking the own tile's body toggles the properties, the same as its Properties
            // button.
            me.Clicked += (s, a) => ToggleDetails();
            grid.Controls.Add(me);
            // With no peers an invitation tile takes the second cell, pointing at the browser
            // address when one exists.
            if (peers.Count == 0)
            {
                string text = "\n\n" + (engine.Discover.OwnAddress != 0
                    ? "Run ShareKIT there, or open\nhttp://" + Discover.Address(engine.Discover.OwnAddress)
                        + ":" + engine.Port + "\nin its web browser."
                    : "Run ShareKIT on\nanother computer -\nit appears here.");
                grid.Controls.Add(Tile.Invitation(tileWidth, scale, text));
            }
            else
            {
                EventHandler toggle = null;
                bool marks = peers.Count >= 2;		// selection needs two to choose between
                foreach (Peer p in peers)
                {
                    Tile t = new Tile(false, tileWidth, scale, tips, marks);
                    t.Mark.Visible = marks;
                    t.Id = p.Id;
                    t.Fill(p.Name, p.Kind, Wire.PictureOf(p.Kind, p.Look), p.Address.ToString(), scale);
                    t.PressChanged += (s, a) => UpdateLooks();
                    t.TrustedBox.Checked = p.Trusted;
                    // The id is copied per peer so each tile's handlers address their own peer
                    // after the loop moves on.
                    uint id = p.Id;
                    t.TrustedBox.CheckedChanged += (s, a) =>
                    {
                        bool on = ((CheckBox)s).Checked;
                        engine.Post(() => engine.SetTrusted(id, on));
                    };
                    t.Button.Text = "Send file(s)";
                    tips.SetToolTip(t.Button, "Choose files to send to this machine - or drop them on it");
                    t.Button.Click += (s, a) => ChooseFiles(id);
                    tips.SetToolTip(t.ClipButton, "Sends the text in the clipboard to that machine");
                    t.ClipButton.Click += (s, a) => SendClipboard(id);
                    // The drawer combo is filled before its change handler is attached, so filling
                    // it posts no PickDrawer.
                    t.SetDrawers(p.Drawers, p.Pick);
                    t.To.SelectedIndexChanged += (s, a) =>
                    {
                        int index = ((ComboBox)s).SelectedIndex;
                        engine.Post(() => engine.PickDrawer(id, index));
                    };
                    t.Mark.Checked = selected.Contains(id);
                    // The mark is the selection: checking adds the id once, unchecking removes it,
                    // and the tile pictures are refreshed.
                    t.Mark.CheckedChanged += (s, a) =>
                    {
                        if (((CheckBox)s).Checked)
                        {
                            if (!selected.Contains(id)) selected.Add(id);
                        }
                        else selected.Remove(id);
                        UpdateLooks();
                    };
                    // One shared handler is created on the first peer and reused; it flips the
                    // mark of whichever tile raised Clicked.
                    EventHandler toggled = toggle ?? (toggle = (s, a) =>
                    {
                        if (marks) ((Tile)s).Mark.Checked = !((Tile)s).Mark.Checked;
                    });
                    t.Clicked += toggled;
                    peerTiles.Add(t);
                    grid.Controls.Add(t);
                }
            }
            // Rows are opened before layout resumes, so the grid is measured once with its final
            // content.
            ApplyRows();
            grid.ResumeLayout();
            UpdateLooks();
            ShowStatus();
        }

        void UpdateLooks()
        {
            long clock = lookClock.ElapsedMilliseconds;
            bool animating = false;
            foreach (Control c in grid.Controls)
            {
                Tile t = c as Tile;
                // Skips the invitation tile, which is neither mine nor has a peer id.
                if (t == null || !(t.Mine || t.Id != 0)) continue;
                // The own machine's look is asked for with id 0.
                int y = engine.LookOf(t.Mine ? 0 : t.Id);
                // A look with either of the bits in 6 set counts as animating and speeds the timer
                // to 40 ms.
                if ((y & 6) != 0) animating = true;
                // Page 1 is used while a tile is pressed or a peer is selected, page 0 otherwise;
                // the clock picks the animation frame.
                t.SetPage(Wire.LookPage(y, t.Pressed || (!t.Mine && selected.Contains(t.Id)) ? 1 : 0, clock));
            }
            timer.Interval = animating ? 40 : 100;
        }

        void ApplyRows()
        {
            foreach (Control c in grid.Controls)
            {
                Tile t = c as Tile;
                // Tiles expand with details on, except the invitation tile.
                if (t != null) t.Open = detailsOn && (t.Mine || t.Id != 0);
            }
        }

        void ToggleDetails()
        {
            detailsOn = !detailsOn;
            bool on = detailsOn;
            // The new setting is saved on the engine thread; the UI updates at once without
            // waiting.
            engine.Post(() => engine.SetDetails(on));
            ToggleLabel(me.PropButton, detailsOn, "Properties", "Hide Properties");
            ApplyDetails();
        }

        void ApplyDetails()
        {
            SuspendLayout();
            details.Visible = detailsOn;
            // The history box stays hidden while empty even with details on.
            historyBox.Visible = detailsOn && history.Items.Count > 0;
            ApplyRows();
            ResumeLayout();
        }

        // Among the selected, the first file waits for the others' answer.
        bool AskFirst(uint peer)
        {
            // Holds the first send for an answer only when the target is itself one of two or more
            // selected peers; peer 0 never holds.
            return peer != 0 && selected.Count > 1 && selected.Contains(peer);
        }

        void ChooseFiles(uint peer)
        {
            if (askUp)		// one ask at a time
            {
                SystemSounds.Beep.Play();
                return;
            }
            // Several files may be chosen; Queue sends them in the order the dialog returns.
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Choose the files to send";
                dlg.Multiselect = true;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (askUp)	// an ask came up while the dialog was open
                {
                    SystemSounds.Beep.Play();
                    return;
                }
                Queue(dlg.FileNames, peer, AskFirst(peer));
            }
        }

        // The clipboard text travels as its own batch - held for the ask
        // when the peer is among the selected.
        void SendClipboard(uint peer)
        {
            if (askUp)		// one ask at a time
            {
                SystemSounds.Beep.Play();
                return;
            }
            // A clipboard without text leaves the string empty and the engine decides the result.
            string text = "";
            try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); }
            catch (Exception) { statusText = "The clipboard could not be used"; ShowStatus(); return; }
            bool held = AskFirst(peer);
            // The ask is shown before posting, so no second send can start while the engine holds
            // this one.
            if (held) ShowAsk();
            engine.Post(() =>
            {
                int got = engine.SendClip(text, peer, held);
                bool receiving = engine.Receiver.State != RecvState.Idle;
                Ui(() =>
                {
                    // Non-zero results are errors: 1 no text, 2 over 64 kB, 3 the queue is full;
                    // the receiving note is shown only for an unheld send.
                    if (got == 1) statusText = "The clipboard holds no text";
                    else if (got == 2) statusText = "The clipboard text is too long - 64kB at most";
                    else if (got == 3) statusText = "Only 64 files at a time - the rest were not queued";
                    else if (!held && receiving) statusText = "Queued until the incoming file is done";
                    // A held send that failed has nothing to ask about, so the box is removed.
                    if (held && got != 0) HideAsk();
                    ShowStatus();
                });
            });
        }

        // Files go out in the order chosen.
        void Queue(string[] paths, uint peer, bool held)
        {
            var files = new List<string>();
            bool folders = false;
            foreach (string p in paths)
            {
                // Folders are dropped; when files and folders are mixed the files still go and no
                // message is shown.
                if (Directory.Exists(p)) folders = true; else files.Add(p);
            }
            // Nothing but folders: only a status message, no ask and no engine call.
            if (folders && files.Count == 0)
            {
                statusText = "Only files can be sent - not drawers or disks";
                ShowStatus();
                return;
            }
            var list = files.ToArray();
            if (held) ShowAsk();
            engine.Post(() =>
            {
                int queued = 0;
                bool full = false;
                foreach (string p in list)
                {
                    // Send returning false ends the loop; the files after it are not queued.
                    if (!engine.Send(p, peer, held)) { full = true; break; }
                    queued++;
                }
                bool receiving = engine.Receiver.State != RecvState.Idle;
                Ui(() =>
                {
                    if (!held && queued > 0 && receiving)
                        statusText = "Queued until the incoming file is done";
                    // Set after the receiving note, so a full queue wins the status line.
                    if (full) statusText = "Only 64 files at a time - the rest were not queued";
                    // A held batch with nothing queued would leave the ask waiting on nothing, so
                    // it is hidden.
                    if (held && queued == 0) HideAsk();
                    ShowStatus();
                });
            });
        }

        void OnDrop(object sender, DragEventArgs a)
        {
            string[] paths = a.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0) return;
            if (askUp)		// one ask at a time: wait for the answer to this one
            {
                SystemSounds.Beep.Play();
                return;
            }
            // Drag coordinates are in screen space, so tiles and the view are compared in screen
            // rectangles too.
            Point p = new Point(a.X, a.Y);
            uint peer = 0;
            foreach (Tile t in peerTiles)
            {
                Rectangle r = t.RectangleToScreen(t.ClientRectangle);
                // A tile counts only where it is visible inside the scrolling view; the last tile
                // matching wins.
                if (r.Contains(p) && tilesView.RectangleToScreen(tilesView.ClientRectangle).Contains(p))
                    peer = t.Id;
            }
            // With exactly one peer a drop anywhere on the window goes to it.
            if (peer == 0 && peers.Count == 1) peer = peers[0].Id;
            if (peer == 0)
            {
                statusText = peers.Count == 0
                    ? "No other machine(s) found yet"
                    : "Drop the file on a Nearby machine to send it there";
                ShowStatus();
                return;
            }
            Queue(paths, peer, AskFirst(peer));
        }

        void ShowOffer(string text)
        {
            // Only the change from no offer to an offer raises the window; an updated offer text
            // does not.
            bool raise = offer == null && text != null;	// a NEW offer commands the screen
            offer = text;
            string line = text == null ? "" : Wire.Unmark(text, 40);
            // The first line becomes the heading and the rest the body, e.g. "a.txt\nfrom X" gives
            // "INCOMING FILE - a.txt:" over "from X"; a single line leaves the body empty.
            int n = line.IndexOf('\n');
            offerHead.Text = text == null ? "" : "INCOMING FILE - " + (n < 0 ? line : line.Substring(0, n)) + ":";
            offerText.Text = n < 0 ? "" : line.Substring(n + 1);
            // Forces the heading colour for the current second at once instead of waiting for the
            // timer.
            Blink(true);
            offerBox.Visible = text != null;
            if (text != null)
            {
                // A minimized window is restored so the offer buttons are reachable.
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                if (raise)
                {
                    // Raised WITHOUT keyboard focus: the sender may be typing.
                    SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, FlashRaise);
                    SetWindowPos(Handle, new IntPtr(-2), 0, 0, 0, 0, FlashRaise);
                }
                var info = new FlashInfo();
                // The size field must be set to the structure's byte size before the call.
                info.Size = (uint)Marshal.SizeOf(typeof(FlashInfo));
                info.Window = Handle;
                info.Flags = 0x0F;			// caption + taskbar, until it is seen
                info.Timeout = 0;
                FlashWindowEx(ref info);
            }
            ShowStatus();
        }

        void SetProgress(int p)
        {
            progress = p;
            // A negative value ends the transfer: the armed quit and any hint are cleared with it.
            if (p < 0) { quitArmed = false; hint = null; }
            ShowStatus();
        }

        void SetHint(string text)
        {
            hint = text;
            // The hint lasts one second; Tick clears it after that.
            hintUntil = DateTime.UtcNow.AddSeconds(1);
            ShowStatus();
        }

        // The Transfer History box, one entry per line.
        void AddHistory(string line)
        {
            // Each entry is flattened to one line by turning newlines into spaces.
            history.Items.Add(Wire.Unmark(line, 40).Replace("\n", " "));
            while (history.Items.Count > HistoryMax) history.Items.RemoveAt(0);
            // Scrolls so the newest entry is at the top of the view.
            history.TopIndex = Math.Max(0, history.Items.Count - 1);
            historyBox.Visible = detailsOn;
        }

        // The last status, and a button to open where the received file was
        // saved. Kept beside the status line so the line is always whole.
        void BuildStatusRow()
        {
            statusRow.ColumnCount = 2;
            statusRow.RowCount = 1;
            statusRow.AutoSize = true;
            statusRow.Dock = DockStyle.Fill;
            // The status takes the remaining width and the button only its own, both in one row.
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            openButton.Text = "Open drawer";
            openButton.AutoSize = true;
            openButton.UseVisualStyleBackColor = true;
            openButton.Margin = new Padding(4, 0, 0, 0);
            openButton.Font = Font;
            // The status line is at least as tall as the button, so the row keeps its height when
            // the button appears.
            status.Height = Math.Max(status.Height, openButton.PreferredSize.Height);	// one row, the same
            openButton.Visible = false;
            tips.SetToolTip(openButton, "Opens the drawer the received file was saved in");
            openButton.Click += (s, a) => OpenDrawer();
            statusRow.Controls.Add(status, 0, 0);
            statusRow.Controls.Add(openButton, 1, 0);
        }

        // Only while the status still reports the reception: any later line is
        // no longer about that file.
        void ShowOpenButton(bool on)
        {
            // Nothing changes when the visibility already matches, so the status width is not
            // recomputed on every tick.
            if (on == openButton.Visible) return;
            openButton.Visible = on;
            // The status shrinks by the button's width and margin, keeping the row at statusWidth,
            // e.g. 220 − (90 + 4) = 126 for a 90 px button.
            status.Width = statusWidth
                - (on ? openButton.PreferredSize.Width + openButton.Margin.Horizontal : 0);
        }

        void OpenDrawer()
        {
            try
            {
                // An existing file is shown selected in Explorer; otherwise its folder is opened;
                // with neither, or when starting fails, a beep sounds.
                if (File.Exists(openFile))
                {
                    Process.Start("explorer.exe", "/select,\"" + openFile + "\"");
                    return;
                }
                string dir = Path.GetDirectoryName(openFile);
                if (Directory.Exists(dir)) { Process.Start("explorer.exe", "\"" + dir + "\""); return; }
            }
            catch (Exception) { }
            SystemSounds.Beep.Play();
        }

        void ShowStatus()
        {
            // While an offer is pending the status row is hidden, and the offer box takes its
            // place.
            statusRow.Visible = offer == null;		// the bar while idle, the offer in its place
            // The open button shows only when nothing else claims the line: no offer, transfer or
            // hint, a received file, and the status still the one recorded with it.
            ShowOpenButton(offer == null && progress < 0 && hint == null
                && openFile != null && statusText == openFor);
            // Precedence: an unexpired hint, then a running transfer, then the plain status; -1
            // means no bar.
            if (hint != null && DateTime.UtcNow < hintUntil)
            {
                status.Set(hint, progress >= 0 ? progress / 100.0 : -1);
                tips.SetToolTip(status, "");		// the hint says the same
                return;
            }
            if (progress >= 0)			// a transfer: its bar fills the status line
            {
                // A percentage becomes a fraction, e.g. 45 becomes 0.45 of the bar.
                status.Set(statusText, progress / 100.0);
                tips.SetToolTip(status, "Double-click to cancel the transfer");
                return;
            }
            status.Set(statusText, -1);
            tips.SetToolTip(status, "");
        }

        // Once a second is all the offer's blink needs.
        void Tick()
        {
            // Called every 40 or 100 ms: an expired hint is dropped before the status is
            // repainted.
            if (hint != null && DateTime.UtcNow >= hintUntil) hint = null;
            Blink(false);
            UpdateLooks();
            ShowStatus();
        }

        void Blink(bool now)
        {
            int second = DateTime.UtcNow.Second;
            // Without an offer nothing blinks; a timer call does nothing until the second changes,
            // while a forced call always recolours.
            if (offer == null || !now && second == blinkSecond) return;
            blinkSecond = second;
            // Odd seconds show the normal text colour and even seconds the dimmed one, one change
            // per second.
            offerHead.ForeColor = (second & 1) != 0 ? SystemColors.ControlText : SystemColors.ControlDark;
        }

        void About()
        {
            // Lines are split on newlines; the first gets the bold font, and an extra entry
            // follows the second.
            string by = "FREE TO USE. POSTCARD WELCOME!\nReally! I'm that retro :)\n\nIf ShareKIT saves your day,\nmake mine with a postcard.\nThank you.";
            string[] lines = by.Split('\n');
            using (Form f = new Form())
            using (Font b = new Font(Font, FontStyle.Bold))
            using (Font i = new Font(Font, FontStyle.Italic))
            {
                f.Text = "About ShareKIT";
                f.Font = Font;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.AutoSize = true;
                f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                var panel = new TableLayoutPanel();
                panel.ColumnCount = 1;
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                panel.AutoSize = true;
                panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                // Side padding follows the font height, e.g. 16 × 9 / 4 = 36 px.
                int pad = Font.Height * 9 / 4;		// ~36 px at 96 dpi, scales up
                panel.Padding = new Padding(pad, 12, pad, 12);
                var stack = new List<KeyValuePair<string, Font>>();
                stack.Add(new KeyValuePair<string, Font>("ShareKIT v1.0 (27.10.2026)", Font));
                for (int l = 0; l < lines.Length; l++)
                {
                    stack.Add(new KeyValuePair<string, Font>(lines[l], l == 0 ? b : Font));
                    if (l == 1) stack.Add(new KeyValuePair<string, Font>("sharekit.example", Font));
                }
                stack.Add(new KeyValuePair<string, Font>("", Font));
                foreach (string more in new[] { "Jane Doe", "12 Sample Street", "000 00 Sampletown", "EXAMPLELAND" })
                    stack.Add(new KeyValuePair<string, Font>(more, i));
                stack.Add(new KeyValuePair<string, Font>("", Font));
                stack.Add(new KeyValuePair<string, Font>("(C) 2026 Made on PribeVia", Font));
                stack.Add(new KeyValuePair<string, Font>("MODERN RETRO AMIGA EXPERIENCE", Font));
                stack.Add(new KeyValuePair<string, Font>("", Font));
                foreach (KeyValuePair<string, Font> pair in stack)
                {
                    // Two entries become link labels that open a web page; any other entry is a
                    // plain label.
                    string url = pair.Key == "sharekit.example" ? "https://sharekit.example/"
                        : pair.Key == "(C) 2026 Made on PribeVia" ? "https://pribevia.example/" : null;
                    Label line = url != null ? (Label)new LinkLabel() : new Label();
                    line.AutoSize = true;
                    line.UseMnemonic = false;
                    line.Anchor = AnchorStyles.None;
                    line.Margin = new Padding(0);
                    line.Font = pair.Value;
                    line.Text = pair.Key.Length > 0 ? pair.Key : " ";	// keep the row's height
                    if (line is LinkLabel)
                    {
                        if (pair.Key == "(C) 2026 Made on PribeVia")
                            ((LinkLabel)line).LinkArea = new LinkArea("(C) 2026 Made on PribeVia".IndexOf("PribeVia", StringComparison.Ordinal), 6);
                        ((LinkLabel)line).LinkClicked += (s, a) =>
                        {
                            // A failure to start the browser is ignored.
                            try { Process.Start(url); }
                            catch (Exception) { }
                        };
                    }
                    panel.Controls.Add(line);
                }
                var ok = new Button();
                ok.Text = "Awesome!";
                ok.AutoSize = true;
                ok.Anchor = AnchorStyles.None;
                ok.UseVisualStyleBackColor = true;
                ok.DialogResult = DialogResult.OK;
                panel.Controls.Add(ok);
                // The one button is both accept and cancel, so Enter and Escape close the dialog;
                // Load gives it focus.
                f.AcceptButton = f.CancelButton = ok;
                f.Load += delegate { f.ActiveControl = ok; };
                f.Controls.Add(panel);
                f.ShowDialog(this);
            }
        }

        void OnClosing(object sender, FormClosingEventArgs a)
        {
            // The first user close during a transfer is cancelled and arms quitting; a second one,
            // or any close not started by the user, goes through.
            if (a.CloseReason == CloseReason.UserClosing && progress >= 0 && !quitArmed)
            {
                quitArmed = true;		// Quit twice aborts a running transfer
                a.Cancel = true;
                SetHint("A transfer is running - Quit again to abort it");
                return;
            }
            // The timer is stopped before the engine so Tick no longer calls into it during
            // shutdown.
            timer.Stop();
            engine.Stop();
        }
    }
}
