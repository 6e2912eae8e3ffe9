/*
 * Runs the main window: a column of panels for an incoming-file offer, a multi-machine question, a
 * status row, a grid of machine tiles, this machine's settings, a history list and a network
 * report. User actions are handed to the engine through engine.Post. Engine events come back
 * through Ui, which uses BeginInvoke to run them on the window's thread. The fields statusText,
 * offer, progress, hint and openFile together decide what the status row shows, and changes to
 * them are followed by ShowStatus. A 100 ms timer expires hints, blinks the offer head, animates
 * tile looks and keeps the machine awake during transfers. BuildTiles rebuilds every tile only
 * when the peers or this machine's identity change, and OnLayout resizes the window to fit its
 * content after each layout pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ShareKIT {
    /// <summary>
    /// All state lives on the window's thread; work for the engine is posted to it, and its answers
    /// return through Ui.
    /// </summary>
    internal class MainForm : Form {
        /// <summary>
        /// AddHistory removes lines from the top once the list grows past this count.
        /// </summary>
        private const int HistoryMax = 20;
        /// <summary>
        /// Status text used while this machine has no address. The constructor and the
        /// IdentityChanged handler swap it with the default drop message, but only while one of
        /// those two texts is showing, so other messages stay.
        /// </summary>
        private const string NoAddress = Texts.NoAddress;

        /// <summary>
        /// WndProc masks the low four bits of wParam before comparing against SysAbout, because the
        /// system uses those bits itself.
        /// </summary>
        private const int WmSysCommand = 274;
        /// <summary>
        /// Command id given to the appended system-menu entry; WndProc matches it to open About.
        /// </summary>
        private const int SysAbout = 256;
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr window, bool revert);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool AppendMenu(IntPtr menu, uint flags, UIntPtr id, string text);

        // Flashes the caption and the taskbar button until the window
        // comes to the foreground.
        [StructLayout(LayoutKind.Sequential)]
        private struct FlashInfo {
            /// <summary>
            /// Must hold the struct's own byte size; ShowOffer fills it from Marshal.SizeOf.
            /// </summary>
            public uint Size;
            public IntPtr Window;
            public uint Flags;
            public uint Count;
            public uint Timeout;
        }
        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FlashInfo info);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr window, IntPtr after,
            int x, int y, int w, int h, uint flags);

        // A running transfer keeps the machine from falling asleep.
        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);
        private readonly Engine engine;
        private readonly ToolTip tips;
        /// <summary>
        /// 2 when the screen is at 144 DPI or more, otherwise 1; it is passed to every Tile and
        /// used in the width sum below.
        /// </summary>
        private readonly int scale;
        /// <summary>
        /// The widest of the picture width and the measured sample lines and button rows, so every
        /// tile in the grid has the same width.
        /// </summary>
        private readonly int tileWidth;

        private readonly TableLayoutPanel root;
        private readonly TableLayoutPanel grid;
        private readonly Panel tilesView;
        /// <summary>
        /// This machine's tile, replaced on each BuildTiles; it stays null until the first build,
        /// which NetworkLabel checks for.
        /// </summary>
        private Tile me;
        /// <summary>
        /// Only the peer tiles, in peer order, without this machine's tile or the invitation tile;
        /// OnDrop hit-tests against this list.
        /// </summary>
        private readonly List<Tile> peerTiles;

        /// <summary>
        /// The last list from PeersChanged, replaced as a whole rather than edited.
        /// </summary>
        private List<Peer> peers;
        /// <summary>
        /// Ids of the peers whose Mark is checked. BuildTiles drops ids that are no longer in
        /// peers, and AskFirst reads the list to decide whether a send needs the question panel.
        /// </summary>
        private readonly List<uint> selected;

        private readonly GroupBox askBox;
        private readonly Label askText;
        /// <summary>
        /// True while the question panel waits for an answer; ChooseFiles, SendClipboard and OnDrop
        /// beep and refuse new sends meanwhile.
        /// </summary>
        private bool askUp;

        private readonly GroupBox offerBox;
        private readonly Label offerHead;
        private readonly Label offerText;

        private readonly StatusLine status;
        private readonly TableLayoutPanel statusRow;
        private readonly Button openButton;
        /// <summary>
        /// Full status line width; ShowOpenButton takes the button's width out of it while the
        /// button shows.
        /// </summary>
        private int statusWidth;
        /// <summary>
        /// Path of the last received file, and in openFor the status text that was showing when it
        /// arrived. ShowStatus shows the Open drawer button only while statusText still equals
        /// openFor, so any later message hides it.
        /// </summary>
        private string openFile;
        private string openFor;

        private readonly TableLayoutPanel details;
        private readonly TextBox nameBox;
        private readonly TextBox portBox;
        private readonly TextBox dirBox;
        private readonly Label shareText;

        private readonly GroupBox checkBox;
        private readonly Label checkReport;
        private bool reportShown;
        /// <summary>
        /// Bold copy of the window font, given to toggle buttons in their "hide" state by
        /// ToggleLabel.
        /// </summary>
        private Font hideFont;

        private readonly GroupBox historyBox;
        private readonly ListBox history;

        private readonly Timer timer;

        private string statusText;
        private string offer;
        /// <summary>
        /// Otherwise a percentage; ShowStatus divides it by 100 for the status line.
        /// </summary>
        private int progress;                       // -1 nothing going
        /// <summary>
        /// A short message that overrides the status line until hintUntil, which is kept in UTC;
        /// Tick clears the hint once that time has passed.
        /// </summary>
        private string hint;
        private DateTime hintUntil;

        private bool detailsOn;
        /// <summary>
        /// Set by the first close request during a transfer so the second one goes through;
        /// SetProgress clears it when the transfer ends.
        /// </summary>
        private bool quitArmed;
        /// <summary>
        /// Width from the user's last drag; 0 until then, so the content width decides at first.
        /// </summary>
        private int userWidth;
        private int resizeFrom;
        private bool resizing;
        /// <summary>
        /// Re-entrancy guard: Fit changes Size and the tile view, which raise new layout events
        /// that must not start another Fit.
        /// </summary>
        private bool fitting;

        /// <summary>
        /// Millisecond clock that Wire.LookPage uses to choose animation pages.
        /// </summary>
        private readonly Stopwatch lookClock;
        /// <summary>
        /// Second of the last blink shading; -1 makes sure the first Blink call shades the head.
        /// </summary>
        private int blinkSecond;

        /// <summary>
        /// The open Pro note, or null; ShowPro opens at most one.
        /// </summary>
        private Form pro;

        public MainForm(Engine e) {
            engine = e;
            Text = "ShareKIT 1.1";
            Icon = Program.AppIcon();
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = SystemFonts.MessageBoxFont;
            // Kept for ToggleLabel, which swaps it in and out on the toggle buttons.
            hideFont = new Font(Font, FontStyle.Bold);
            AllowDrop = true;
            tips = new ToolTip();
            root = new TableLayoutPanel();
            grid = new TableLayoutPanel();
            tilesView = new Panel();
            peerTiles = new List<Tile>();
            peers = new List<Peer>();
            selected = new List<uint>();
            askBox = new FitBox();
            askText = new Label();
            offerBox = new FitBox();
            offerHead = new Label();
            offerText = new Label();
            status = new StatusLine();
            statusRow = new TableLayoutPanel();
            openButton = new Button();
            details = new TableLayoutPanel();
            nameBox = new TextBox();
            portBox = new TextBox();
            dirBox = new TextBox();
            shareText = new Label();
            checkBox = new FitBox();
            checkReport = new Label();
            historyBox = new GroupBox();
            history = new ListBox();
            timer = new Timer();
            statusText = Texts.Idle;
            progress = -1;
            lookClock = Stopwatch.StartNew();
            blinkSecond = -1;

            // Picks the scale from the horizontal DPI: 96 or 120 gives 1, 144 or more gives 2.
            using (Graphics pg = CreateGraphics()) scale = pg.DpiX >= 144 ? 2 : 1;
            // Starting width is the picture plus margins, e.g. 64 * 2 + 40 = 168 at scale 2.
            tileWidth = 64 * scale + 40;
            // The longest address line, the longest link line and the invitation line are measured
            // so that none of them wraps; 24 pixels are added for the tile's padding.
            foreach (string sample in new[] { "192.168.100.200 : 65535", "http://255.255.255.255:65535",
                "Run ShareKIT there, or open" }) {
                tileWidth = Math.Max(tileWidth,
                    TextRenderer.MeasureText(sample, Font).Width + 24);
            }

            // Throwaway controls measure the two button rows a peer tile holds. The row with the
            // two send buttons and the row with the "Send to:" label plus a drawer box sized for a
            // long name both have to fit. For example, buttons of 90 and 110 pixels need 10 + 90 +
            // 4 + 110 = 214.
            using (Button pm = new Button())
            using (Button pc = new Button())
            using (Label pl = new Label()) {
                pm.Font = pc.Font = pl.Font = Font;
                pm.AutoSize = pc.AutoSize = pl.AutoSize = true;
                pm.Text = Texts.SendFile;
                pc.Text = Texts.SendClipboard;
                pl.Text = Texts.LabelTo;
                tileWidth = Math.Max(tileWidth, 10 + Math.Max(
                    pm.PreferredSize.Width + 4 + pc.PreferredSize.Width,
                    pl.PreferredSize.Width + 4 + TextRenderer.MeasureText("Downloads-Downloads", Font).Width));
            }

            KeyPreview = true;
            // Ctrl+Q closes through Close, so OnClosing still holds the first request while a
            // transfer runs.
            KeyDown += delegate(object s, KeyEventArgs a) {
                if (a.KeyData == (Keys.Q | Keys.Control)) { a.SuppressKeyPress = true; Close(); }
            };

            root.ColumnCount = 1;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.AutoSize = true;
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(6);

            grid.ColumnCount = 2;
            grid.AutoSize = true;
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            grid.Margin = new Padding(0);
            tilesView.AutoScroll = true;
            tilesView.Anchor = AnchorStyles.Top;
            tilesView.Controls.Add(grid);
            // A size change of the tile grid asks for a new window layout, except while Fit itself
            // is resizing, which would loop.
            grid.SizeChanged += delegate { if (!fitting) PerformLayout(); };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            BuildOffer();
            BuildAsk();
            status.Dock = DockStyle.Fill;
            // The status line spans two tile columns plus the gap between them.
            statusWidth = 2 * tileWidth + 12;
            status.Width = statusWidth;
            status.Margin = new Padding(0);
            tips.SetToolTip(status, "");
            // A single click during a transfer only shows a hint; the cancel needs a double-click
            // and runs on the engine.
            status.Click += delegate(object s, EventArgs a) {
                if (progress >= 0) SetHint(Texts.CancelHint);
            };
            status.DoubleClick += delegate(object s, EventArgs a) {
                if (progress >= 0) engine.Post(engine.Cancel);
            };
            BuildStatusRow();
            BuildDetails();
            BuildCheck();

            // The adding order is the top-to-bottom order in the one-column root panel.
            root.Controls.Add(offerBox);
            root.Controls.Add(askBox);
            root.Controls.Add(statusRow);
            root.Controls.Add(tilesView);
            root.Controls.Add(details);
            root.Controls.Add(historyBox);
            root.Controls.Add(checkBox);
            Controls.Add(root);

            // Only file drops are accepted. The form itself is the drop target, so OnDrop works
            // out which tile lies under the cursor.
            DragEnter += delegate(object s, DragEventArgs a) {
                a.Effect = a.Data.GetDataPresent(DataFormats.FileDrop)
                    ? DragDropEffects.Copy : DragDropEffects.None;
            };
            DragDrop += OnDrop;
            FormClosing += OnClosing;
            // The timer stops first so that no Tick runs against an engine that has already
            // stopped.
            FormClosed += delegate { timer.Stop(); engine.Stop(); };
            ResizeBegin += delegate { resizing = true; resizeFrom = Width; };
            // Moving the window also raises ResizeBegin and ResizeEnd, so the width is stored only
            // when it changed.
            ResizeEnd += delegate { resizing = false; if (Width != resizeFrom) userWidth = Width; };
            Shown += delegate {
                // Runs on the engine thread once the window is on screen.
                engine.Post(delegate { engine.Discover.Changed = true; });
            };

            engine.ProSent += delegate { Ui(delegate { ShowPro(); }); };
            engine.StatusChanged += delegate(string t) { Ui(delegate { statusText = t; ShowStatus(); }); };
            engine.FileReceived += delegate(string path) {
                // Keeps the path and the status text of that moment, so the Open drawer button
                // lasts only as long as this message stands.
                Ui(delegate { openFile = path; openFor = statusText; ShowStatus(); });
            };
            engine.ClipReceived += delegate(string text) {
                Ui(delegate {
                    // Clipboard.SetText throws when another program holds the clipboard; the text
                    // is then lost and the status says so.
                    try { Clipboard.SetText(text); }
                    catch (Exception) {
                        statusText = Texts.ClipFailed;
                        ShowStatus();
                    }
                });
            };
            engine.OfferChanged += delegate(string t) { Ui(delegate { ShowOffer(t); }); };
            engine.ProgressChanged += delegate(int p) { Ui(delegate { SetProgress(p); }); };
            engine.HistoryAdded += delegate(string t) { Ui(delegate { AddHistory(t); }); };
            engine.PeersChanged += delegate(List<Peer> list) {
                Ui(delegate { peers = list; BuildTiles(); });
            };
            engine.IdentityChanged += delegate {
                Ui(delegate {
                    BuildTiles();
                    FillDetails();
                    // Only the default drop message or the no-address message is swapped, so an
                    // error or transfer message that is showing stays in place.
                    if (statusText == Texts.Idle || statusText == NoAddress) {
                        statusText = engine.Discover.OwnAddress != 0 ? Texts.Idle : NoAddress;
                        ShowStatus();
                    }
                });
            };

            // Initial state, set before the timer starts so the first paint already shows it.
            if (engine.Discover.OwnAddress == 0) statusText = NoAddress;
            detailsOn = engine.Prefs.Details;
            FillDetails();
            BuildTiles();
            ApplyDetails();
            ShowStatus();
            timer.Interval = 100;
            timer.Tick += delegate { Tick(); };
            timer.Start();
        }

        // Engine events arrive on the engine thread.
        private void Ui(MethodInvoker m) {
            // Events that arrive before the handle exists or after disposal are dropped.
            // BeginInvoke can still throw if the handle is destroyed between the check and the
            // call, and that throw is swallowed.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(m); } catch (InvalidOperationException) { }
        }

        // The window fits its content; the width stays where the user put
        // it unless the content needs more.
        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            // Mono lays out as soon as the constructor sets Font, before the panels exist.
            if (fitting || tilesView == null) return;
            fitting = true;
            // The finally block makes sure the guard is cleared even if Fit throws, so later
            // layouts still fit the window.
            try { Fit(e); }
            finally { fitting = false; }
        }

        private void Fit(LayoutEventArgs e) {
            // The tiles scroll once the window would grow past the screen.
            Rectangle screen = Screen.FromControl(this).WorkingArea;
            // Full size of the tile grid, as if nothing scrolled.
            Size gridSize = grid.GetPreferredSize(Size.Empty);
            // How far the window would reach past the working area (2 pixels spare) if the tile
            // view showed the whole grid. The tile view's current height is taken out because the
            // root's preferred size already counts it. For example: a 1000-pixel screen, a
            // 700-pixel window holding a 300-pixel view and a 600-pixel grid give over = 700 + 600
            // - 300 - 998 = 2.
            int over = SizeFromClientSize(root.GetPreferredSize(Size.Empty)).Height + gridSize.Height
                - tilesView.Height - (screen.Height - 2);
            // With no overflow the view matches the grid. Otherwise it is cut by the overflow and
            // widened by a scrollbar, but never below 120 pixels (or the grid height if that is
            // smaller). In the example above, the height becomes max(598, 120) = 598.
            tilesView.Size = over <= 0 ? gridSize : new Size(
                gridSize.Width + SystemInformation.VerticalScrollBarWidth,
                Math.Max(gridSize.Height - over, Math.Min(gridSize.Height, 120)));
            // Measured again after the tile view changed, then turned into a window size.
            Size whole = SizeFromClientSize(root.GetPreferredSize(Size.Empty));
            root.PerformLayout();

            Size fitted = Size;

            // Limits cleared first, so the old ones don't refuse the new size.
            MinimumSize = Size.Empty;
            // Height is locked to the content. The width may grow to at least the virtual screen's
            // width, so the user can widen the window.
            MaximumSize = new Size(Math.Max(whole.Width,
                SystemInformation.VirtualScreen.Width), whole.Height);
            MinimumSize = whole;
            // During a drag the current width wins, otherwise userWidth does, but never narrower
            // than the content.
            Size = new Size(Math.Max(whole.Width, resizing ? Width : userWidth), whole.Height);
            // A second base layout runs only when the size actually changed, so the children take
            // the new bounds.
            if (Size != fitted) base.OnLayout(e);

            // Keep the bottom on the screen.
            if (!resizing && Bottom > screen.Bottom) Top = Math.Max(screen.Top, screen.Bottom - Height);
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // With revert false the window's own copy of the system menu is returned, so the added
            // entries affect only this window.
            // Without user32 (Mono) there is no system menu to add to.
            try {
                IntPtr menu = GetSystemMenu(Handle, false);
                AppendMenu(menu, 0x800, UIntPtr.Zero, null);        // separator
                AppendMenu(menu, 0, (UIntPtr)(uint)SysAbout, Texts.MenuAbout);
            } catch (Exception) { }
        }

        // The About entry of the system menu, and the window's resize rules.
        protected override void WndProc(ref Message m) {
            if (m.Msg == WmSysCommand) {
                // The handled command returns without default processing; any other system command
                // goes on to base.WndProc.
                if ((m.WParam.ToInt64() & 0xfff0) == SysAbout) { About(); return; }
            }
            base.WndProc(ref m);

            // A restore from minimized refits the window to its content.
            if (m.Msg == 5 && m.WParam == IntPtr.Zero) PerformLayout();      // WM_SIZE restored

            // Only the width can be dragged: top and bottom edges are plain
            // border, the corners resize sideways.
            if (m.Msg == 0x84) {
                int hit = m.Result.ToInt32();
                if (hit == 12 || hit == 15) m.Result = (IntPtr)18;          // top, bottom
                else if (hit == 13 || hit == 16) m.Result = (IntPtr)10;     // left corners
                else if (hit == 14 || hit == 17) m.Result = (IntPtr)11;     // right corners
            }
        }

        // Mono sizes an AutoSize GroupBox from its docked child's bounds, so each layout adds the
        // frame again and the window grows; there the child's own preferred size is used.
        private class FitBox : GroupBox {
            public override Size GetPreferredSize(Size proposed) {
                if (Type.GetType("Mono.Runtime") == null || Controls.Count == 0) return base.GetPreferredSize(proposed);
                return Controls[0].GetPreferredSize(Size.Empty) + Size - DisplayRectangle.Size;
            }
        }

        // ------------------------------------------------------------ offers

        private void BuildOffer() {
            // Hidden until ShowOffer gets text, with no caption of its own; offerHead does the
            // titling.
            offerBox.Text = "";
            offerBox.AutoSize = true;
            offerBox.Dock = DockStyle.Fill;
            offerBox.Visible = false;
            TableLayoutPanel box = new TableLayoutPanel();
            box.ColumnCount = 3;
            box.AutoSize = true;
            box.Dock = DockStyle.Fill;
            // Three equal columns keep the Accept, Always and Decline buttons evenly spread and
            // centred.
            for (int i = 0; i < 3; i++) box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            offerText.AutoSize = true;
            offerText.UseMnemonic = false;
            offerText.Anchor = AnchorStyles.None;
            offerText.TextAlign = ContentAlignment.MiddleCenter;
            offerText.Margin = new Padding(3, 0, 3, 6);
            offerHead.AutoSize = true;
            offerHead.UseMnemonic = false;
            offerHead.Anchor = AnchorStyles.None;
            offerHead.TextAlign = ContentAlignment.MiddleCenter;
            offerHead.Margin = new Padding(3, 3, 3, 0);
            // The head line is drawn at 85 percent of the window font.
            offerHead.Font = new Font(Font.FontFamily, Font.Size * 0.85f);
            TableLayoutPanel lines = new TableLayoutPanel();
            lines.ColumnCount = 1;
            lines.AutoSize = true;
            lines.Dock = DockStyle.Fill;
            lines.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            lines.Controls.Add(offerHead, 0, 0);
            lines.Controls.Add(offerText, 0, 1);
            lines.Controls.Add(box, 0, 2);
            box.Margin = new Padding(0);

            string[] names = { Texts.Accept, Texts.Always, Texts.Decline };
            string[] facts = {
                "Saves the file and the rest of this drop",
                Texts.HelpAlways,
                Texts.HelpDecline
            };
            // Button i runs acts[i] on the engine thread.
            MethodInvoker[] acts = { engine.Accept, engine.Always, engine.Decline };
            for (int i = 0; i < 3; i++) {
                Button b = new Button();
                b.Text = names[i];
                b.AutoSize = true;
                b.Anchor = AnchorStyles.None;
                b.UseVisualStyleBackColor = true;
                // The action is copied into a local because the loop variable i is shared by all
                // iterations; a closure over i would see 3 by the time it is clicked.
                MethodInvoker act = acts[i];
                b.Click += delegate { engine.Post(delegate { act(); }); };
                tips.SetToolTip(b, facts[i]);
                box.Controls.Add(b, i, 0);
            }
            offerBox.Controls.Add(lines);
        }

        /// <summary>
        /// Builds the question panel shown before a send to a peer that is one of several marked
        /// machines; its buttons go to Answer with 0, 1 or 2.
        /// </summary>
        private void BuildAsk() {
            askBox.AutoSize = true;
            askBox.Dock = DockStyle.Fill;
            askBox.Visible = false;
            TableLayoutPanel lines = new TableLayoutPanel();
            lines.ColumnCount = 3;
            lines.AutoSize = true;
            lines.Dock = DockStyle.Fill;
            for (int i = 0; i < 3; i++) lines.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            askText.AutoSize = true;
            askText.Anchor = AnchorStyles.None;
            askText.TextAlign = ContentAlignment.MiddleCenter;
            askText.Margin = new Padding(3, 3, 3, 6);
            TableLayoutPanel box = new TableLayoutPanel();
            box.ColumnCount = 1;
            box.AutoSize = true;
            box.Dock = DockStyle.Fill;
            box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            box.Controls.Add(askText, 0, 0);
            box.Controls.Add(lines, 0, 1);
            lines.Margin = new Padding(0);
            string[] names = { Texts.AskAll, Texts.AskOnly, Texts.AskCancel };
            for (int i = 0; i < 3; i++) {
                Button b = new Button();
                b.Text = names[i];
                b.AutoSize = true;
                b.Anchor = AnchorStyles.None;
                b.UseVisualStyleBackColor = true;
                // A local copy of the index, for the same reason as in BuildOffer: all three
                // closures would otherwise see the final value of i.
                int which = i;
                b.Click += delegate { Answer(which); };
                lines.Controls.Add(b, i, 0);
            }
            askBox.Controls.Add(box);
        }

        private void Away(Control c) {
            // Focus is cleared first so the keyboard focus is not left on a hidden control.
            if (c.ContainsFocus) ActiveControl = null;
            c.Visible = false;
        }

        private void ShowAsk() {
            // The target itself is among the marked machines, so the count excludes it. For
            // example, three marked machines give "the 2 selected machines". AskFirst only allows
            // the question when more than one machine is marked, so the count is at least 1.
            int more = selected.Count > 1 ? selected.Count - 1 : 1;
            askText.Text = more == 1 ? Texts.AskOne
                : string.Format(Texts.AskMany, more);
            askUp = true;
            askBox.Visible = true;
        }

        private void HideAsk() { askUp = false; Away(askBox); }

        /// <summary>
        /// which is the button index: 0 All, 1 Only this one, 2 Cancel.
        /// </summary>
        private void Answer(int which) {
            HideAsk();
            // Cancel drops whatever the engine held back for this question.
            if (which == 2) { engine.Post(engine.DropHeld); return; }
            // All releases the held send to every marked id, including the target; Only this one
            // releases it to the target alone.
            uint[] more = which == 0 ? selected.ToArray() : new uint[0];
            engine.Post(delegate {
                engine.Release(more);
                // While a file is coming in, the release waits its turn.
                if (engine.Receiver.Holding) {
                    Ui(delegate { statusText = Texts.Queued; ShowStatus(); });
                }
            });
        }

        // ------------------------------------------------------------ details

        private Label FieldLabel(string text) {
            // Right-anchored so that each label sits against its input in the next column.
            return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Right };
        }

        private void BuildDetails() {
            GroupBox box = new FitBox();
            box.Text = Texts.CaptionMe;
            // Only the group caption is bold; the inner grid resets its font so the fields and
            // labels stay normal.
            box.Font = new Font(Font, FontStyle.Bold);
            box.AutoSize = true;
            box.Dock = DockStyle.Fill;
            TableLayoutPanel grid = new TableLayoutPanel();
            grid.ColumnCount = 3;
            grid.AutoSize = true;
            grid.Dock = DockStyle.Fill;
            grid.Font = Font;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            nameBox.Dock = DockStyle.Fill;
            nameBox.AccessibleName = Texts.LabelName;
            nameBox.Name = "name";
            nameBox.MaxLength = 30;
            tips.SetToolTip(nameBox, Texts.HelpName);
            nameBox.KeyDown += delegate(object s, KeyEventArgs a) {
                if (a.KeyCode != Keys.Return) return;
                a.SuppressKeyPress = true;
                string name = nameBox.Text;
                // The text is copied before posting, so the engine thread never reads the TextBox.
                engine.Post(delegate { engine.SetName(name); });
            };

            Label machine = new Label();
            // Kind 0 is this machine's kind; the same 0 is passed for this machine's tile in
            // BuildTiles.
            machine.Text = Wire.KindLabels[0];
            machine.AutoSize = true;
            machine.Anchor = AnchorStyles.Left;
            // Wide enough for seven digits.
            portBox.Width = TextRenderer.MeasureText("0000000", Font).Width;
            portBox.Anchor = AnchorStyles.Left;
            portBox.AccessibleName = "Port:";
            portBox.Name = "port";
            tips.SetToolTip(portBox, Texts.HelpPort);
            portBox.KeyDown += delegate(object s, KeyEventArgs a) {
                if (a.KeyCode != Keys.Return) return;
                a.SuppressKeyPress = true;
                uint value;
                // Rejects non-numbers, 0, values above 65535 and 8485, and puts the current port
                // back into the box.
                if (!Wire.ParseUlong(portBox.Text.Trim(), out value)
                    || value < 1 || value > 65535 || value == Discover.UdpPort) {
                    statusText = Texts.PortRange;
                    portBox.Text = engine.Port.ToString();
                    ShowStatus();
                    return;
                }
                // After SetPort the box shows engine.Port as the engine reports it, not the typed
                // value.
                int port = (int)value;
                engine.Post(delegate {
                    engine.SetPort(port);
                    int now = engine.Port;
                    Ui(delegate { portBox.Text = now.ToString(); });
                });
            };

            dirBox.Dock = DockStyle.Fill;
            dirBox.AccessibleName = Texts.LabelReceive;
            dirBox.Name = "receive";
            tips.SetToolTip(dirBox, Texts.HelpReceive);
            dirBox.KeyDown += delegate(object s, KeyEventArgs a) {
                if (a.KeyCode != Keys.Return) return;
                a.SuppressKeyPress = true;
                string path = dirBox.Text.Trim();
                // An empty path is not sent; the current receive folder is shown again instead.
                if (path.Length == 0) { dirBox.Text = engine.Prefs.ReceiveDir; return; }
                engine.Post(delegate { engine.SetReceiveDir(path); });
            };

            Button browse = new Button();
            browse.Text = "...";
            browse.AutoSize = false;
            // As tall as the text box beside it.
            browse.Size = new Size(TextRenderer.MeasureText("...", Font).Width + 20, dirBox.PreferredHeight + 2);
            browse.Anchor = AnchorStyles.Left;
            browse.UseVisualStyleBackColor = true;
            tips.SetToolTip(browse, Texts.HelpReceive);
            browse.Click += delegate {
                using (FolderBrowserDialog f = new FolderBrowserDialog()) {
                    f.Description = Texts.ReceiveTitle;
                    // The dialog opens on the folder currently in the box.
                    f.SelectedPath = dirBox.Text;
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    dirBox.Text = f.SelectedPath;
                    string path = f.SelectedPath;
                    engine.Post(delegate { engine.SetReceiveDir(path); });
                }
            };

            grid.Controls.Add(FieldLabel(Texts.LabelName), 0, 0);
            grid.Controls.Add(nameBox, 1, 0);
            // The name box spans the browse-button column, since this row has no button.
            grid.SetColumnSpan(nameBox, 2);

            // Inner row: the machine kind label takes the spare width, and the port label and box
            // sit at its right end.
            TableLayoutPanel ends = new TableLayoutPanel();
            ends.ColumnCount = 3;
            ends.AutoSize = true;
            ends.Dock = DockStyle.Fill;
            ends.Margin = new Padding(0);
            ends.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            ends.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ends.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ends.Controls.Add(machine, 0, 0);
            ends.Controls.Add(FieldLabel("Port:"), 1, 0);
            ends.Controls.Add(portBox, 2, 0);
            grid.Controls.Add(FieldLabel(Texts.LabelMachine), 0, 1);
            grid.Controls.Add(ends, 1, 1);
            grid.SetColumnSpan(ends, 2);

            grid.Controls.Add(FieldLabel(Texts.LabelReceive), 0, 2);
            grid.Controls.Add(dirBox, 1, 2);
            grid.Controls.Add(browse, 2, 2);

            shareText.AutoSize = true;
            shareText.UseMnemonic = false;
            shareText.Anchor = AnchorStyles.None;
            shareText.TextAlign = ContentAlignment.MiddleCenter;
            shareText.Margin = new Padding(3, 8, 3, 3);
            // The hint about opening this machine from a browser spans all three columns;
            // FillDetails hides it while there is no address.
            grid.Controls.Add(shareText, 0, 3);
            grid.SetColumnSpan(shareText, 3);

            box.Controls.Add(grid);
            details.ColumnCount = 1;
            details.AutoSize = true;
            details.Dock = DockStyle.Fill;
            details.Controls.Add(box);

            historyBox.Text = Texts.TransferHistory;
            historyBox.Font = new Font(Font, FontStyle.Bold);
            history.Font = Font;
            historyBox.Dock = DockStyle.Top;
            // Room for six list lines plus the group caption and border.
            historyBox.Height = history.ItemHeight * 6 + 30;
            history.Dock = DockStyle.Fill;
            // Without whole-line rounding, the list fills exactly the height the group box gives
            // it.
            history.IntegralHeight = false;
            history.HorizontalScrollbar = true;
            historyBox.Controls.Add(history);
        }

        private void BuildCheck() {
            TableLayoutPanel grid = new TableLayoutPanel();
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
            checkBox.Text = Texts.CheckNetwork;
            checkBox.Font = new Font(Font, FontStyle.Bold);
            checkBox.AutoSize = true;
            checkBox.Dock = DockStyle.Fill;
            checkBox.Controls.Add(grid);
            // Shown only after CheckClicked has a report.
            checkBox.Visible = false;
        }

        private void CheckClicked() {
            // A second click hides the report without running a new check.
            if (reportShown) { checkBox.Visible = false; reportShown = false; NetworkLabel(); return; }
            engine.Post(delegate {
                // The check runs on the engine thread, and the report comes back to the window
                // through Ui.
                string report = engine.CheckNetwork();
                Ui(delegate {
                    checkReport.Text = report;
                    checkBox.Visible = true;
                    reportShown = true;
                    NetworkLabel();
                });
            });
        }

        private void NetworkLabel() {
            // Before the first BuildTiles there is no button to relabel; BuildTiles calls this
            // method again once the tile exists.
            if (me == null) return;
            ToggleLabel(me.Button, reportShown, Texts.CheckNetwork, Texts.HideNetwork);
            tips.SetToolTip(me.Button, reportShown ? Texts.HelpCheckHide
                : Texts.HelpCheck);
        }

        // Bold while the part it hides is shown.
        private void ToggleLabel(Button b, bool hide, string off, string on) {
            b.Text = hide ? on : off;
            // A null font lets the button take the parent's font again.
            b.Font = hide ? hideFont : null;
        }

        private void FillDetails() {
            // Never overwrite what someone is typing.
            if (!nameBox.Focused) nameBox.Text = engine.Prefs.Name.Length > 0
                ? engine.Prefs.Name : engine.Name;
            if (!portBox.Focused) portBox.Text = engine.Port.ToString();
            if (!dirBox.Focused) dirBox.Text = engine.Prefs.ReceiveDir;
            // The address number; 0 means none.
            uint address = engine.Discover.OwnAddress;
            shareText.Visible = address != 0;
            if (address != 0) shareText.Text = string.Format(
                Texts.ShareFormat,
                Discover.Address(address), engine.Port);
        }

        /// <summary>
        /// Removes tooltips from a control and all its children before disposal, so the ToolTip
        /// keeps no disposed controls.
        /// </summary>
        private void Untip(Control c) {
            foreach (Control child in c.Controls) Untip(child);
            tips.SetToolTip(c, null);
        }

        // ------------------------------------------------------------ tiles

        // Called only when the peers themselves change, never to redraw
        // them - a blinking picture redrawing its row would undo every
        // press, check, selection and menu entry in it.
        private void BuildTiles() {
            // Layout is suspended during the rebuild so the grid is measured once, at
            // ResumeLayout.
            grid.SuspendLayout();
            // The controls are copied out before Clear, so they can be untipped and disposed after
            // they leave the grid.
            Control[] old = new Control[grid.Controls.Count];
            grid.Controls.CopyTo(old, 0);
            if (grid.ContainsFocus) ActiveControl = null;
            grid.Controls.Clear();
            foreach (Control c in old) { Untip(c); c.Dispose(); }
            grid.RowStyles.Clear();         // the count changes - must start clean
            peerTiles.Clear();

            // Drops marked ids whose peer has gone.
            selected.RemoveAll(delegate(uint id) { return peers.Find(delegate(Peer p) { return p.Id == id; }) == null; });
            // With fewer than two peers the marks are hidden, so any selection is cleared too.
            if (peers.Count < 2) selected.Clear();

            me = new Tile(true, tileWidth, scale, tips, true);
            // Line under this machine's name: its address and port, or "no address" with the port.
            string own = engine.Discover.OwnAddress != 0
                ? Discover.Address(engine.Discover.OwnAddress) + " : " + engine.Port
                : "no address : " + engine.Port;
            me.Fill(engine.Name, 0, Wire.PictureOf(0, 0), own, scale);
            me.PressChanged += delegate { UpdateLooks(); };
            ToggleLabel(me.PropButton, detailsOn, Texts.Properties, Texts.HideProperties);
            tips.SetToolTip(me.PropButton, Texts.HelpDetails);
            me.PropButton.Click += delegate { ToggleDetails(); };
            NetworkLabel();
            me.Button.Click += delegate { CheckClicked(); };
            me.Clicked += delegate { ToggleDetails(); };
            grid.Controls.Add(me);

            // With no peers, an invitation tile stands in the second slot. UpdateLooks and
            // ApplyRows skip it, since it is not this machine's tile and has id 0.
            if (peers.Count == 0) {
                string next = engine.Discover.OwnAddress != 0
                    ? string.Format(Texts.InviteFormat,
                        Discover.Address(engine.Discover.OwnAddress), engine.Port)
                    : Texts.InviteRun;
                grid.Controls.Add(Tile.Invitation(tileWidth, scale, "\n\n" + next));
            } else {
                // The Mark only means anything while actions apply to more
                // than one machine - with one member it would just be noise.
                bool marks = peers.Count >= 2;
                // The row-click handler stays null when there are no marks, and adding a null
                // handler does nothing, so clicks on such rows are ignored.
                EventHandler check = null;
                if (marks) check = delegate(object s, EventArgs a) { ((Tile)s).Mark.Checked = !((Tile)s).Mark.Checked; };
                foreach (Peer p in peers) {
                    Tile t = new Tile(false, tileWidth, scale, tips, marks);
                    t.Mark.Visible = marks;
                    t.Id = p.Id;
                    t.Fill(p.Name, p.Kind, Wire.PictureOf(p.Kind, p.Look), p.Address.ToString(), scale);
                    t.PressChanged += delegate { UpdateLooks(); };
                    t.TrustedBox.Checked = p.Trusted;
                    uint id = p.Id;
                    // Each change of the trusted box is sent to the engine with this peer's id.
                    t.TrustedBox.CheckedChanged += delegate(object s, EventArgs a) {
                        bool on = ((CheckBox)s).Checked;
                        engine.Post(delegate { engine.SetTrusted(id, on); });
                    };
                    t.Button.Text = Texts.SendFile;
                    tips.SetToolTip(t.Button, Texts.HelpSend);
                    t.Button.Click += delegate { ChooseFiles(id); };
                    tips.SetToolTip(t.ClipButton, Texts.HelpSendClipboard);
                    t.ClipButton.Click += delegate { SendClipboard(id); };
                    t.SetDrawers(p.Drawers, p.Pick);
                    // The drawer list index goes to the engine as the chosen target drawer.
                    t.To.SelectedIndexChanged += delegate(object s, EventArgs a) {
                        int index = ((ComboBox)s).SelectedIndex;
                        engine.Post(delegate { engine.PickDrawer(id, index); });
                    };
                    // Restores the mark from selected, since the tile is new.
                    t.Mark.Checked = selected.Contains(id);
                    // Keeps selected free of duplicates and redraws the looks, so the marked tile
                    // shows its second page at once.
                    t.Mark.CheckedChanged += delegate(object s, EventArgs a) {
                        if (((CheckBox)s).Checked) { if (!selected.Contains(id)) selected.Add(id); }
                        else selected.Remove(id);
                        UpdateLooks();
                    };
                    // The row doubles as a big button for the Mark - but
                    // only when it exists.
                    t.Clicked += check;
                    peerTiles.Add(t);
                    grid.Controls.Add(t);
                }
            }

            // Rows are opened or closed before ResumeLayout so the first measurement already
            // includes them.
            ApplyRows();
            grid.ResumeLayout();
            UpdateLooks();
            ShowStatus();
        }

        // A pressed or selected tile shows the second page of its look.
        private void UpdateLooks() {
            // Walks every tile, skipping the invitation tile. The engine's look for each machine
            // (0 for this one) and the tile's pressed or selected state choose the picture page.
            long now = lookClock.ElapsedMilliseconds;
            bool moving = false;
            foreach (Control c in grid.Controls) {
                Tile t = c as Tile;
                if (t == null || (!t.Mine && t.Id == 0)) continue;
                int look = engine.LookOf(t.Mine ? 0 : t.Id);
                // Any look with bit 1 or bit 2 set speeds the timer from 100 ms to 40 ms.
                if ((look & 6) != 0) moving = true;
                // Page 1 is used when the tile is pressed or, for peers, marked; otherwise page 0.
                t.SetPage(Wire.LookPage(look,
                    t.Pressed || (!t.Mine && selected.Contains(t.Id)) ? 1 : 0, now));
            }
            timer.Interval = moving ? 40 : 100;
        }

        private void ApplyRows() {
            foreach (Control c in grid.Controls) {
                Tile t = c as Tile;
                // Details open only on real tiles, never on the invitation tile.
                if (t != null) t.Open = detailsOn && (t.Mine || t.Id != 0);
            }
        }

        private void ToggleDetails() {
            detailsOn = !detailsOn;
            bool on = detailsOn;
            // The new setting is saved through the engine; the window changes at once without
            // waiting.
            engine.Post(delegate { engine.SetDetails(on); });
            ToggleLabel(me.PropButton, detailsOn, Texts.Properties, Texts.HideProperties);
            ApplyDetails();
        }

        private void ApplyDetails() {
            SuspendLayout();
            if (detailsOn) details.Visible = true;
            else Away(details);
            // History shows only with details on and at least one line in the list.
            historyBox.Visible = detailsOn && history.Items.Count > 0;
            ApplyRows();
            ResumeLayout();
        }

        private bool AskFirst(uint peer) {
            // True only when the target is one of at least two marked peers. For example, with
            // selected {5, 7}, peer 5 gets the question and peer 9 is sent to alone.
            return peer != 0 && selected.Count > 1 && selected.Contains(peer);
        }

        private void ChooseFiles(uint peer) {
            if (askUp) { System.Media.SystemSounds.Beep.Play(); return; }
            using (OpenFileDialog f = new OpenFileDialog()) {
                f.Title = Texts.ChooseFiles;
                f.Multiselect = true;
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // The dialog is modal, but engine events still arrive while it is open and can
                // raise the question panel.
                if (askUp) { System.Media.SystemSounds.Beep.Play(); return; }   // arrived meanwhile
                Queue(f.FileNames, peer, AskFirst(peer));
            }
        }

        // The text is read here, so a later change of the clipboard does
        // not change what leaves this machine.
        private void SendClipboard(uint peer) {
            if (askUp) { System.Media.SystemSounds.Beep.Play(); return; }
            // Stays empty when the clipboard holds no text; the engine then reports ClipEmpty.
            string text = "";
            try {
                if (Clipboard.ContainsText()) text = Clipboard.GetText();
            } catch (Exception) {
                statusText = Texts.ClipFailed;     // held by another program
                ShowStatus();
                return;
            }
            bool held = AskFirst(peer);
            // The question appears before the engine is asked, and the clip is passed as held
            // until Answer releases it.
            if (held) ShowAsk();
            engine.Post(delegate {
                // Non-zero results carry the messages below, and a non-zero result also closes the
                // question panel.
                int got = engine.SendClip(text, peer, held);
                bool receiving = engine.Receiver.Holding;
                Ui(delegate {
                    if (got == Engine.ClipEmpty) statusText = Texts.ClipEmpty;
                    else if (got == Engine.ClipTooLong) statusText = Texts.ClipTooLong;
                    else if (got == Engine.ClipFull) statusText = Texts.TooManyFiles;
                    else if (!held && receiving) statusText = Texts.Queued;
                    if (held && got != 0) HideAsk();
                    ShowStatus();
                });
            });
        }

        /// <summary>
        /// Splits the paths into files and folders. Folders are skipped; if there are only folders,
        /// nothing is sent.
        /// </summary>
        private void Queue(string[] paths, uint peer, bool held) {
            List<string> files = new List<string>();
            bool folders = false;
            foreach (string path in paths) {
                if (Directory.Exists(path)) folders = true;
                else files.Add(path);
            }
            if (folders && files.Count == 0) {
                statusText = Texts.OnlyFiles;
                ShowStatus();
                return;
            }
            // The array is built here, before posting, so the engine thread does not share the
            // list.
            string[] list = files.ToArray();
            if (held) ShowAsk();
            engine.Post(delegate {
                int queued = 0;
                bool full = false;
                foreach (string path in list) {
                    // Stops at the first refused path. For example, if Send refuses the fifth
                    // path, queued is 4 and the later paths are not tried.
                    if (!engine.Send(path, peer, held)) { full = true; break; }
                    queued++;
                }
                bool receiving = engine.Receiver.Holding;
                Ui(delegate {
                    if (!held && queued > 0 && receiving) statusText = Texts.Queued;
                    // The assignment sets both the status text and a 4-second hint with the same
                    // words, so the message outlasts the hint.
                    if (full) SetHint(statusText = Texts.TooManyFiles, 4);
                    else if (folders) SetHint(statusText = Texts.OnlyFiles, 4);
                    if (held && queued == 0) HideAsk();     // nothing to wait for after all
                    ShowStatus();
                });
            });
        }

        private void OnDrop(object sender, DragEventArgs a) {
            // null when the drop holds no file list.
            string[] paths = a.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0) return;
            if (askUp) { System.Media.SystemSounds.Beep.Play(); return; }

            // The drop only counts over the visible part of another
            // machine's tile, in screen coordinates - never on my own.
            Point screen = new Point(a.X, a.Y);
            uint peer = 0;
            // A tile counts only if the point is inside both the tile and the visible tile view,
            // so a tile scrolled out of view cannot catch the drop. If several match, the last one
            // wins.
            foreach (Tile t in peerTiles) {
                Rectangle r = t.RectangleToScreen(t.ClientRectangle);
                if (r.Contains(screen)
                    && tilesView.RectangleToScreen(tilesView.ClientRectangle).Contains(screen)) peer = t.Id;
            }
            // With exactly one peer, a drop anywhere on the window goes to it.
            if (peer == 0 && peers.Count == 1) peer = peers[0].Id;
            if (peer == 0) {
                statusText = peers.Count == 0 ? Texts.Alone
                    : Texts.DropOnMachine;
                ShowStatus();
                return;
            }

            Queue(paths, peer, AskFirst(peer));
        }

        // ------------------------------------------------------ status board

        private void ShowOffer(string text) {
            // true only when an offer appears where there was none; later updates of the same
            // offer do not restack the window.
            bool first = offer == null && text != null;
            offer = text;
            // The first line of the flattened text becomes the head and the rest the body. For
            // example, "Desk\nreport.txt" gives "INCOMING FILE - Desk:" and "report.txt"; text
            // without a newline leaves the body empty.
            string flat = text == null ? "" : Wire.Unmark(text, 40);
            int cut = flat.IndexOf('\n');
            offerHead.Text = text == null ? "" : string.Format(Texts.OfferHead,
                cut < 0 ? flat : flat.Substring(0, cut));
            offerText.Text = cut < 0 ? "" : flat.Substring(cut + 1);
            // Shades the head right away instead of waiting for the next second.
            Blink(true);
            if (text == null) Away(offerBox); else offerBox.Visible = true;
            if (text != null) {
                // Somebody needs an answer: up from a minimize, to the
                // front of the stack, and a flash of the taskbar button.
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                try {
                if (first) {
                    // Front of the stack, but never active - the focus
                    // belongs to whoever is using the screen right now.
                    SetWindowPos(Handle, (IntPtr)(-1), 0, 0, 0, 0, 0x13);
                    SetWindowPos(Handle, (IntPtr)(-2), 0, 0, 0, 0, 0x13);
                }
                FlashInfo pulse = new FlashInfo();
                pulse.Size = (uint)Marshal.SizeOf(typeof(FlashInfo));
                pulse.Window = Handle;
                pulse.Flags = 0x0f;         // caption + taskbar, until foreground
                // A count and timeout of 0 leave the flashing to the flags, so it lasts until the
                // window comes to the front.
                pulse.Count = 0;
                pulse.Timeout = 0;
                FlashWindowEx(ref pulse);
                } catch (Exception) { }         // no user32 (Mono): the banner alone asks
            }
            ShowStatus();
        }

        /// <summary>
        /// A negative value ends the transfer and disarms the close guard, so the next transfer
        /// asks again.
        /// </summary>
        private void SetProgress(int p) { progress = p; if (p < 0) { quitArmed = false; hint = null; } ShowStatus(); }

        /// <summary>
        /// One-second hint, used for click feedback.
        /// </summary>
        private void SetHint(string text) { SetHint(text, 1); }

        private void SetHint(string text, int secs) {
            hint = text;
            hintUntil = DateTime.UtcNow.AddSeconds(secs);
            ShowStatus();
        }

        private void AddHistory(string line) {
            // Each entry becomes one line. The oldest lines fall off the top past HistoryMax, and
            // the list scrolls to the newest.
            history.Items.Add(Wire.Unmark(line, 40).Replace("\n", " "));
            while (history.Items.Count > HistoryMax) history.Items.RemoveAt(0);
            history.TopIndex = Math.Max(0, history.Items.Count - 1);
            // The box can appear for the first time here, since ApplyDetails hides it while the
            // list is empty.
            historyBox.Visible = detailsOn;
        }

        private void BuildStatusRow() {
            statusRow.ColumnCount = 2;
            statusRow.RowCount = 1;
            statusRow.AutoSize = true;
            statusRow.Dock = DockStyle.Fill;
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The status strip is at least as tall as the button.
            openButton.Text = Texts.OpenDrawer;
            openButton.AutoSize = true;
            openButton.UseVisualStyleBackColor = true;
            openButton.Margin = new Padding(4, 0, 0, 0);
            openButton.Font = Font;
            // The status line is made at least as tall as the Open drawer button, so the row keeps
            // its height when the button appears.
            status.Height = Math.Max(status.Height, openButton.PreferredSize.Height);
            openButton.Visible = false;
            tips.SetToolTip(openButton, Texts.HelpOpenDrawer);
            openButton.Click += delegate { OpenDrawer(); };
            statusRow.Controls.Add(status, 0, 0);
            statusRow.Controls.Add(openButton, 1, 0);
        }

        private void ShowOpenButton(bool on) {
            // ShowStatus runs on every tick, so nothing is resized unless the visibility actually
            // changes.
            if (on == openButton.Visible) return;
            openButton.Visible = on;
            // The status line gives the button its room.
            status.Width = statusWidth - (on ? openButton.PreferredSize.Width + openButton.Margin.Horizontal : 0);
        }

        private void OpenDrawer() {
            try {
                // Opens Explorer with the received file selected. If the file is gone, its folder
                // is opened; if that is gone too, or Explorer fails to start, the window beeps.
                if (Environment.OSVersion.Platform == PlatformID.Unix) {
                    // Mono has no Explorer: the desktop's own opener shows the folder.
                    Process.Start("xdg-open", "\"" + Path.GetDirectoryName(openFile) + "\"");
                    return;
                }
                if (File.Exists(openFile)) {
                    Process.Start("explorer.exe", "/select,\"" + openFile + "\"");
                    return;
                }
                string dir = Path.GetDirectoryName(openFile);
                if (Directory.Exists(dir)) {
                    Process.Start("explorer.exe", "\"" + dir + "\"");
                    return;
                }
            } catch (Exception) { }
            System.Media.SystemSounds.Beep.Play();
        }

        private void ShowStatus() {
            // While an offer is up the row hides, unless a hint has to be seen.
            statusRow.Visible = offer == null || hint != null;
            // The button shows only while the message of the received file stands.
            ShowOpenButton(offer == null && progress < 0 && hint == null
                && openFile != null && statusText == openFor);
            // A live hint comes first, keeping any progress bar under it; then a running transfer;
            // then the plain status text. -1 means no bar.
            if (hint != null && DateTime.UtcNow < hintUntil) {
                status.Set(hint, progress >= 0 ? progress / 100.0 : -1);
                tips.SetToolTip(status, "");
                return;
            }
            if (progress >= 0) {
                status.Set(statusText, progress / 100.0);
                tips.SetToolTip(status, Texts.HelpGauge);
                return;
            }
            status.Set(statusText, -1);
            tips.SetToolTip(status, "");
        }

        private void Tick() {
            // Renewed on every tick while a transfer runs.
            try { if (progress >= 0) SetThreadExecutionState(1); } catch (Exception) { }   // no kernel32 under Mono
            // The hint is cleared here, before ShowStatus, so an expired hint is never drawn again.
            if (hint != null && DateTime.UtcNow >= hintUntil) hint = null;
            Blink(false);
            UpdateLooks();
            ShowStatus();
        }

        // The offer head changes its shade every second.
        private void Blink(bool now) {
            int second = DateTime.UtcNow.Second;
            // Without an offer nothing blinks. Otherwise the shade changes at most once per
            // second, unless now forces it.
            if (offer == null || (!now && second == blinkSecond)) return;
            blinkSecond = second;
            // Odd seconds use the normal text colour and even seconds the dimmed one.
            offerHead.ForeColor = (second & 1) != 0 ? SystemColors.ControlText : SystemColors.ControlDark;
        }

        private void About() {
            using (Form f = new Form())
            using (Font bodyBold = new Font(Font, FontStyle.Bold)) {
                f.Text = Texts.AboutTitle;
                f.Font = Font;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.AutoSize = true;
                f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                TableLayoutPanel lines = new TableLayoutPanel();
                lines.ColumnCount = 1;
                lines.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                lines.AutoSize = true;
                lines.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                // Side padding grows with the font: 9/4 of its height.
                int pad = Font.Height * 9 / 4;
                lines.Padding = new Padding(pad, 12, pad, 12);
                List<KeyValuePair<string, Font>> names = new List<KeyValuePair<string, Font>>();
                names.Add(new KeyValuePair<string, Font>("ShareKIT v1.1 (10.12.2026) FREEWARE", bodyBold));
                names.Add(new KeyValuePair<string, Font>("", Font));
                foreach (string l in "If you find this program useful,\ncheck out the Pro version:".Split('\n'))
                    names.Add(new KeyValuePair<string, Font>(l, Font));
                names.Add(new KeyValuePair<string, Font>("product.example", Font));
                names.Add(new KeyValuePair<string, Font>("", Font));
                names.Add(new KeyValuePair<string, Font>("(C) 2026 by Alex Example", Font));
                names.Add(new KeyValuePair<string, Font>("Made on AmiKit: distro.example", Font));
                names.Add(new KeyValuePair<string, Font>("MODERN RETRO AMIGA EXPERIENCE", Font));
                names.Add(new KeyValuePair<string, Font>("", Font));
                foreach (KeyValuePair<string, Font> pair in names) {
                    // Two of the lines become links that open their address; the others stay plain
                    // labels.
                    string url = pair.Key == "product.example" ? "https://product.example/"
                        : pair.Key == "Made on AmiKit: distro.example" ? "https://www.distro.example/" : null;
                    Label line = url != null ? new LinkLabel() : new Label();
                    line.AutoSize = true;
                    line.UseMnemonic = false;
                    line.Anchor = AnchorStyles.None;
                    line.Margin = new Padding(0);
                    line.Font = pair.Value;
                    // Empty entries are drawn as a single space, so a blank line keeps its height.
                    line.Text = pair.Key.Length > 0 ? pair.Key : " ";
                    LinkLabel link = line as LinkLabel;
                    if (link != null) {
                        if (pair.Key == "Made on AmiKit: distro.example")
                            link.LinkArea = new LinkArea("Made on AmiKit: distro.example".Length - "distro.example".Length, "distro.example".Length);
                        link.LinkClicked += delegate {
                            // If the browser cannot be started, the click simply does nothing.
                            try { Process.Start(url); } catch (Exception) { }
                        };
                    }
                    lines.Controls.Add(line);
                }
                Button ok = new Button();
                ok.Text = Texts.AboutButton;
                ok.AutoSize = true;
                ok.Anchor = AnchorStyles.None;
                ok.UseVisualStyleBackColor = true;
                ok.DialogResult = DialogResult.OK;
                lines.Controls.Add(ok);
                // Enter and Esc both close the dialog with OK.
                f.AcceptButton = f.CancelButton = ok;
                f.Load += delegate { f.ActiveControl = ok; };
                f.Controls.Add(lines);
                f.ShowDialog(this);
            }
        }
        private class ProForm : Form {
            /// <summary>
            /// With this set, Show opens the form without taking the focus from the window in use.
            /// </summary>
            protected override bool ShowWithoutActivation { get { return true; } }
        }

        // The Pro note: shown without taking the focus, and only one at a time.
        private void ShowPro() {
            // The field is cleared when the note closes, so another one can open later.
            if (pro != null) return;
            Form f = new ProForm();
            f.Text = "ShareKIT Pro";
            f.Font = Font;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.AutoSize = true;
            f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            TableLayoutPanel lines = new TableLayoutPanel();
            lines.ColumnCount = 2;
            lines.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            lines.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            lines.AutoSize = true;
            lines.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            int pad = Font.Height * 9 / 4;
            lines.Padding = new Padding(pad, 12, pad, 12);
            Label text = new Label();
            text.AutoSize = true;
            text.UseMnemonic = false;
            text.Margin = new Padding(0, 0, 0, 12);
            text.Text = "If you find this program useful,\ncheck out the Pro version:\n\n" +
                "- Sends whole folders\n" +
                "- Packs many files into one ZIP\n" +
                "- Keeps Amiga protection bits through Windows, Linux and macOS\n" +
                "- Sends and receives at the same time\n\n" +
                "More details at www.product.example";
            lines.Controls.Add(text);
            lines.SetColumnSpan(text, 2);
            CheckBox never = new CheckBox();
            never.AutoSize = true;
            never.UseMnemonic = false;
            never.Anchor = AnchorStyles.Left;
            never.Text = "Don't show this window again";
            lines.Controls.Add(never);
            Button ok = new Button();
            ok.Text = "OK";
            ok.AutoSize = true;
            ok.Anchor = AnchorStyles.Right;
            ok.UseVisualStyleBackColor = true;
            ok.Click += delegate { f.Close(); };
            lines.Controls.Add(ok);
            f.AcceptButton = f.CancelButton = ok;
            f.Controls.Add(lines);
            f.FormClosed += delegate {
                // The checkbox is read only when the note closes, and then the engine is told not
                // to show it again.
                if (never.Checked) engine.ProNever();
                pro = null;
            };
            pro = f;
            f.Show(this);       // Show, never ShowDialog
        }

        // While a transfer runs, the first close request is held and
        // explained; closing again goes through.
        private void OnClosing(object sender, FormClosingEventArgs a) {
            // Only close requests from the user are held; other close reasons pass at once.
            // quitArmed makes the second request go through, and SetProgress disarms it once the
            // transfer ends.
            if (a.CloseReason == CloseReason.UserClosing && progress >= 0 && !quitArmed) {
                quitArmed = true;
                a.Cancel = true;
                SetHint(Texts.QuitAgain);
            }
        }
    }
}
