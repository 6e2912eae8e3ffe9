using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Reflection;

namespace ShareKIT
{
    // The receiving side: a listening socket, then the offer, then the file.
    // Decisions expire, idle connections are dropped, a partial file is
    // always removed and never shown, and a finished file is never
    // overwritten - a new name is chosen instead.
    internal class Receiver
    {
        public const int DecisionSecs = 60, IdleSecs = 30, RunGapSecs = 10,
                         WaitSecs = 2;
        private const string WindowsUrl = "/Windows/ShareKIT.exe";
        private const string OkHeader =
            "HTTP/1.0 200 OK\r\nContent-Type: {0}\r\n" +
            "Content-Length: {1}\r\nConnection: close\r\n\r\n";

        private static readonly string notFound =
            "HTTP/1.0 404 Not Found\r\nContent-Length: 0\r\n" +
            "Connection: close\r\n\r\n";
        // Refresh: 2 makes a browser try again as often as a waiting
        // connection is kept.
        private static readonly string busyPage =
            "HTTP/1.0 503 Service Unavailable\r\n" +
            "Content-Type: text/plain\r\nRefresh: 2\r\n" +
            "Connection: close\r\n\r\n" +
            "ShareKIT is busy - try again in a moment.\n";

        // The downloads the page at / may link to; a file's index is its
        // bit in the set PageBytes builds.
        private static readonly string[] pageFiles = {
            "/Windows/ShareKIT.exe",
            "/Linux-x86_64/sharekit", "/Linux-arm64/sharekit",
            "/macOS/ShareKIT-macOS.zip",
            "/AmigaOS3/ShareKIT", "/AmigaOS4/ShareKIT", "/MorphOS/ShareKIT",
            "/AROS-x86_64/ShareKIT", "/AROS-i386/ShareKIT",
            "/Icon/ShareKIT.info", "/MUI/mui38usr.run"
        };

        public Socket Listener, Client, Waiting;
        public RecvState State = RecvState.Idle;
        public bool BusyElsewhere;          // the FolderKIT set is disabled
        public string SenderName = "", Status = "";
        public string Summary = "";         // the last message, kept so the
                                            // window can show it after hiding
        public string LastFile = "";        // the last file kept
        public string ReceiveDir = "";
        private readonly List<string> drawerLabels = new List<string>();
        private readonly List<string> drawerPaths = new List<string>();
        private long lastActivity, offeredAt, waitingSince;
        private string dir = "", fileName = "", shownName = "";
                                        // shownName is fileName marked, so
                                        // a control character in a name
                                        // cannot reach the status line
        private string partPath = "", finalPath = "", lastOffered = "";
        public uint SenderId;
        public long Size, Received;
        public uint PercentDone;
        private long nextMark, step;
        public bool Changed, Finished, GotFile = false;
        private bool progressed = false;    // a step moved an event's clock
        private bool hasDate = false;       // the offer carried a Date header
        private uint dateDays, dateMinute, dateTick;
        private uint runSender;             // the last completed file, for
        private uint runCount;              // recognising a later file in the
        private long runBytes;              // same drag
        private IPAddress clientAddress;
        private long runDoneAt;             // tick the last file was renamed into
        private IPAddress runAddress;
        private bool toOther;               // this offer asked for a drawer
                                            // other than the default

        // The clipboard arrives as a normal offer, held in memory rather
        // than written to disk.
        private byte[] clip = null;
        public bool GotClip = false;        // set once the text has arrived
        public string ClipText = "";        // the received text, kept (CRLF) for the paste handler
        private string clipCharset = "";    // from the offer's Clip header

        private FileStream file = null;     // the partial file, open for write
        private readonly byte[] header = new byte[1025];
        private int headerLength = 0, headerScan = 0;

        // One buffer is shared by receiving the file and serving a browser;
        // the two are never active at once.
        private readonly byte[] buffer;
        private Stream serving = null;      // what a GET is being served from
        private long serveLeft = 0;
        private int bufferUsed = 0, bufferSent = 0;

        public Receiver(byte[] sharedBuffer) { buffer = sharedBuffer; }

        private void SetStatus(string text) { Status = text; Changed = true; }

        // A transfer over and done with - kept for the UI after HideWindow
        private void NoteFinished() { Summary = Status; Finished = true; }

        // A complete line under one send, ignoring the outcome: the close
        // that always follows wins.
        private static void SendLine(Socket s, string text)
        {
            if (s == null) return;
            SocketError e;
            byte[] b = Wire.Bytes(text);
            // A socket already gone only means the line is lost.
            try { s.Send(b, 0, b.Length, SocketFlags.None, out e); }
            catch (ObjectDisposedException) { }
        }

        private static void Close(Socket s)
        {
            try { s.Shutdown(SocketShutdown.Send); }
            catch (SocketException) { } catch (ObjectDisposedException) { }
            s.Close();
        }

        private void CloseClient()
        {
            if (Client != null) Close(Client);
            Client = null;
            State = RecvState.Idle;
            headerLength = headerScan = 0;
            clip = null;            // a clipboard transfer does not survive a close
        }

        private void DropPartFile()
        {
            if (file != null) { try { file.Close(); } catch (IOException) { } file = null; }
            if (partPath.Length > 0)
            {
                try { File.Delete(partPath); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            partPath = "";
        }

        private void Reject(string reply, string status)
        {
            SendLine(Client, reply);
            CloseClient();
            SetStatus(status);
        }

        // ---------- the drop spots ----------

        public void ClearDrawers()
        {
            drawerLabels.Clear(); drawerPaths.Clear();
        }

        // Quietly ignores an empty, over-long or duplicate label, an empty
        // or duplicate path, a path that cannot be resolved, and - when
        // mustExist is set - a non-existent directory. At most 7 drawers.
        public bool AddDrawer(string label, string path, bool mustExist)
        {
            if (drawerLabels.Count >= 7 || string.IsNullOrEmpty(label) ||
                string.IsNullOrEmpty(path) || label.Length > 16) return false;
            string full;
            try { full = Path.GetFullPath(path).TrimEnd('\\'); }
            catch (Exception) { return false; }
            for (int i = 0; i < drawerLabels.Count; i++)
                if (string.Equals(drawerLabels[i], label,
                        StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(drawerPaths[i], full,
                        StringComparison.OrdinalIgnoreCase)) return false;
            if (mustExist && !Directory.Exists(full)) return false;
            drawerLabels.Add(label); drawerPaths.Add(full);
            return true;
        }

        // The labels in drop-zone order, one per line.
        public string DrawerLabels() { return string.Join("\n", drawerLabels.ToArray()); }

        // A folder's own name, clipped to 16 characters, for the status
        // text that says where a file landed or was asked for.
        public static string DirText(string dir)
        {
            string d = dir.TrimEnd('\\');
            string name;
            try { name = Path.GetFileName(d); }
            catch (ArgumentException) { name = d; }
            if (string.IsNullOrEmpty(name)) name = d;
            return name.Length > 16 ? name.Substring(0, 16) : name;
        }

        // False once the offer is known to be turned away for space alone.
        // Free space that cannot be read (a network share, say) is treated
        // as unknown rather than as no room - the writes still refuse properly.
        private bool RoomFor()
        {
            try {
                Directory.CreateDirectory(dir);
                string root = Path.GetPathRoot(Path.GetFullPath(dir));
                if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\", StringComparison.Ordinal)) return true;
                return new DriveInfo(root).AvailableFreeSpace >= Size + 1048576;
            } catch (Exception) { return true; }
        }

        private void HandleOffer()
        {
            string h = Wire.Text(header, 0, headerLength);
            if (!h.StartsWith("SKIT/1 OFFER", StringComparison.Ordinal))
            { Reject("SKIT/1 ERROR not an offer\n\n", Texts.RecvNotOffer); return; }

            string v = Wire.HeaderValue(h, "Id", 107);
            uint id;
            if (!Wire.ParseHex(v, out id) || id == 0)
            { Reject("SKIT/1 ERROR bad id\n\n", Texts.RecvBadId); return; }
            SenderId = id;

            v = Wire.HeaderValue(h, "Size", 107);
            if (!Wire.ParseUlong(v, out id) || id == 0 || id >= 4294967295L)
            { Reject("SKIT/1 ERROR bad size\n\n", Texts.RecvBadSize); return; }
            Size = id;

            v = Wire.HeaderValue(h, "File", 107);
            if (v == null) { Reject("SKIT/1 ERROR no file name\n\n", Texts.RecvNoName); return; }
            fileName = Wire.WindowsName(v);
            shownName = Wire.Mark(fileName);

            dir = ReceiveDir;                  // may lack the trailing backslash
            toOther = false;
            v = Wire.HeaderValue(h, "To", 107);
            int dr = v != null ? drawerLabels.IndexOf(v) : -1;
            if (dr >= 0) { dir = drawerPaths[dr]; toOther = !string.Equals(v, DirText(ReceiveDir), StringComparison.OrdinalIgnoreCase); }

            offeredAt = Wire.Now;

            // A later file of the same drag may be renamed after the file
            // kept before it.
            if (InRun) {
                string named = Wire.IconRename(fileName, lastOffered, Path.GetFileName(LastFile));
                if (named != null) { fileName = named; shownName = Wire.Mark(fileName); }
            }
            lastOffered = "";

            v = Wire.HeaderValue(h, "Name", 30);
            SenderName = !string.IsNullOrEmpty(v) ? Wire.Scrub(v) : Texts.RecvSomeone;
            hasDate = Wire.ParseDate(Wire.HeaderValue(h, "Date", 40),
                                     out dateDays, out dateMinute, out dateTick);

            // A clipboard transfer travels in memory, never to disk.
            v = Wire.HeaderValue(h, "Clip", 107);
            if (v != null) { TakeClip(v); return; }

            if (!RoomFor())
            {
                Reject("SKIT/1 ERROR not enough space\n\n",
                       "Not enough space for " + shownName + " in " + DirText(dir));
                NoteFinished();
                return;
            }

            State = RecvState.Offered;
            Status = toOther
                ? SenderName + " wants to send\n" + shownName + " (" +
                  Wire.FormatSize(Size) + ") to " + DirText(dir)
                : SenderName + " wants to send\n" + shownName + " (" +
                  Wire.FormatSize(Size) + ")";
            Changed = true;
        }

        // First free name in dir: "name.ext", then "name.1.ext" up to
        // "name.99.ext", each fitted to the room the path leaves.
        private string ChooseFinalPath()
        {
            string d = Path.GetFullPath(dir);
            int max = Math.Min(107, 259 - d.Length - 1 - 5);
            if (max < 8) return null;

            int dot = fileName.LastIndexOf('.');
            string ext = dot > 0 ? fileName.Substring(dot) : "";
            string stem = dot > 0 ? fileName.Substring(0, dot) : fileName;

            string candidate = Path.Combine(d, Wire.FitName(fileName, max));
            if (!Taken(candidate)) return candidate;          // first fit, else clip

            int cap = max > ext.Length + 3 ? max - ext.Length - 3 : 1;
            if (stem.Length > cap) stem = stem.Substring(0, cap);

            for (int n = 1; n < 100; n++)
            {
                candidate = Path.Combine(d, Wire.FitName(stem + "." + n + ext, max));
                if (!Taken(candidate)) return candidate;
            }
            return null;
        }

        private static bool Taken(string path)
        {
            return File.Exists(path) || Directory.Exists(path) ||
                   File.Exists(path + ".part") || Directory.Exists(path + ".part");
        }

        private bool OpenPartFile()
        {
            try {
                // Never assume the folder exists.
                Directory.CreateDirectory(dir);
                finalPath = ChooseFinalPath();
                if (finalPath == null) return false;
                partPath = finalPath + ".part";
                file = new FileStream(partPath, FileMode.Create,
                                      FileAccess.Write, FileShare.None, 65536);
                return true;
            } catch (Exception) { partPath = ""; return false; }  // the catch covers Path.Combine/ChooseFinalPath too
        }

        public void Decide(bool accept)
        {
            if (State != RecvState.Offered) return;             // spoken for already
            if (!accept)
            {
                Status = "Declined " + shownName + " from " + SenderName;
                NoteFinished();
                SendLine(Client, "SKIT/1 DECLINE\n\n");
                CloseClient();
                Changed = true;
                return;
            }
            // The clipboard path holds everything in memory - no file, so the
            // partial-file check below does not apply.
            if (clip != null) { StartData(); return; }
            if (!OpenPartFile())
            {
                Reject("SKIT/1 ERROR cannot save file\n\n",
                       "Could not save the file in " + DirText(dir));
                NoteFinished();
                return;
            }
            StartData();
        }

        // Start the clock only now, or a transfer held mid-offer would look
        // like idleness.
        private void StartData()
        {
            Received = 0; PercentDone = 0;
            step = Math.Max(1, Size / 100);
            nextMark = step;
            progressed = false;
            lastActivity = Wire.Now;
            State = RecvState.Data;
            SendLine(Client, "SKIT/1 ACCEPT\n\n");
            Status = "Receiving " + shownName + " from " + SenderName;
            Changed = true;
        }

        // Begin a clipboard transfer, then ask the user exactly as for a
        // file - Decide takes the in-memory path instead of a file.
        private void TakeClip(string charset)
        {
            if (Size > 65536)
            { Reject("SKIT/1 ERROR bad size\n\n",
                     Texts.RecvBadSize); return; }

            clipCharset = charset;
            clip = new byte[Size];

            State = RecvState.Offered;
            Status = SenderName + " wants to send\n" + shownName + " (" +
                     Wire.FormatSize(Size) + ")";
            Changed = true;
        }

        // Decode the received bytes from the offer's charset, normalise line
        // endings to CRLF, and signal the UI that the text has arrived.
        private void FinishClip()
        {
            int codepage = clipCharset == "iso-8859-2" ? 28592 :
                           clipCharset == "utf-8"      ? 65001 : 28591;
            string text = Encoding.GetEncoding(codepage).GetString(clip);
            ClipText = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            clip = null;
            GotClip = true;

            PercentDone = 100;
            SendLine(Client, "SKIT/1 DONE\n\n");
            CloseClient();
            Status = "Clipboard text from " + SenderName + " (" +
                     Wire.FormatSize(Size) + ")";
            Changed = true;
            NoteFinished();
        }

        // Ends a transfer early: the partial file goes, the sender is told
        // when there is a reply, and the connection is closed.
        private void AbortTransfer(string reply, string status)
        {
            DropPartFile();
            if (reply != null) SendLine(Client, reply);
            CloseClient();
            PercentDone = 0;
            SetStatus(status);
            NoteFinished();
        }

        private void FinishTransfer()
        {
            // A clipboard transfer never has a file open.
            if (clip != null)
            {
                FinishClip();
                return;
            }
            Exception flushFail = null;
            try { file.Close(); }
            catch (IOException e) { flushFail = e; }
            file = null;
            if (flushFail != null)
            { AbortTransfer("SKIT/1 ERROR disk write failed\n\n",
                Texts.RecvWriteFailed);
              return; }

            try { File.Move(partPath, finalPath); }
            catch (Exception)
            { AbortTransfer("SKIT/1 ERROR cannot rename\n\n",
                  Texts.RecvRenameFailed);
              return; }
            partPath = "";
            bool inRun = InRun;                 // asked before LastFile names this file
            LastFile = finalPath; lastOffered = fileName;
            GotFile = true;

            // The file keeps the modification time its sender had.
            if (hasDate) {
                try { File.SetLastWriteTime(finalPath, Wire.FromDateStamp(dateDays, dateMinute, dateTick)); }
                catch (Exception) { }
            }

            PercentDone = 100;
            SendLine(Client, "SKIT/1 DONE\n\n");
            CloseClient();
            string to = DirText(Path.GetDirectoryName(finalPath));
            Status = "Received " + Wire.Mark(Path.GetFileName(finalPath)) +
                     " in " + to + " (" + Wire.FormatSize(Size) +
                     ") from " + SenderName;
            Changed = true;
            NoteFinished();

            if (inRun) { runCount++; runBytes += Size; }
            else       { runCount = 1; runBytes = Size; }
            runSender = SenderId;
            runAddress = clientAddress;
            runDoneAt = Wire.Now;
            if (runCount > 1)
                Status = "Received " + runCount + " files in " + to +
                         " (" + Wire.FormatSize(runBytes) + ") from " + SenderName;
        }

        // ---------- moving bytes ----------

        private void ReadData()
        {
            long want = Math.Min(Size - Received, buffer.Length);
            if (want == 0) { FinishTransfer(); return; }
            SocketError e;
            // Clipboard text is accumulated into the in-memory buffer; ordinary
            // files stream in buffer-sized chunks straight to disk.
            int n = clip != null
                  ? Client.Receive(clip, (int)Received, (int)(Size - Received), SocketFlags.None, out e)
                  : Client.Receive(buffer, 0, (int)want, SocketFlags.None, out e);
            if (e == SocketError.WouldBlock) return;
            if (e != SocketError.Success || n <= 0)
            { AbortTransfer(null, Texts.RecvBroke); return; }
            if (clip == null) {
                try { file.Write(buffer, 0, n); }
                catch (IOException) { AbortTransfer("SKIT/1 ERROR disk write failed\n\n",
                    Texts.RecvWriteFailed); return; }
            }

            Received += n;
            progressed = true;
            if (Received >= nextMark)
            {
                PercentDone = Wire.Percent(Received, Size);
                nextMark = Received + step;
                Changed = true;
            }
            if (Received >= Size) FinishTransfer();
        }

        private bool IsGet()
        {
            return headerLength >= 4 && header[0] == 'G' && header[1] == 'E' &&
                   header[2] == 'T' && header[3] == ' ';
        }

        // Hand the shared buffer to the serving side for the rest of a GET.
        private void StartServing(string head, Stream file, long fileLeft)
        {
            byte[] h = Wire.Bytes(head);
            Array.Copy(h, buffer, h.Length);
            bufferUsed = h.Length; bufferSent = 0;
            serving = file; serveLeft = fileLeft;
            State = RecvState.Serving;
            lastActivity = Wire.Now;
        }

        private void EndServing()
        {
            if (serving != null) serving.Close();
            serving = null;
            bufferUsed = bufferSent = 0; serveLeft = 0;
            // Read what the browser still sent before closing: closing with
            // unread data makes Windows send a reset that some programs see
            // instead of the reply.
            byte[] b = new byte[64]; SocketError e;
            for (int i = 64; i > 0; i--)
            {
                int n = Client.Receive(b, 0, b.Length, SocketFlags.None, out e);
                if (e != SocketError.Success || n <= 0) break;
            }
            CloseClient();
        }

        // Opened for reading and sharing with writers, so the files can be
        // replaced while one is being served.
        private static Stream OpenShared(string path)
        {
            try {
                return File.Exists(path)
                    ? new FileStream(path, FileMode.Open, FileAccess.Read,
                                     FileShare.ReadWrite | FileShare.Delete)
                    : null;
            } catch (Exception) { return null; }
        }

        // ---------- the client, from the drawer the binary came from ----------

        private static string Self
        {
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        private static string[][] package;       // [kind, url, dest]

        private static string[][] Package()
        {
            if (package != null) return package;
            var list = new List<string[]>();
            using (var sr = new StreamReader(
                       Assembly.GetExecutingAssembly().GetManifestResourceStream("pkg.list"),
                       Encoding.ASCII))
                { string l; while ((l = sr.ReadLine()) != null)
                    { var f = l.Split(new[]{' '}, 3); if (f.Length == 3) list.Add(f); } }
            package = list.ToArray();
            return package;
        }

        // The drawer holding this program's folder, or null unless it also
        // holds the Amiga folder and the ShareKIT file.
        private static string Drawer()
        {
            try {
                string folder = Path.GetDirectoryName(Path.GetDirectoryName(Self));
                return folder != null &&
                       Directory.Exists(Path.Combine(folder, "Amiga")) &&
                       File.Exists(Path.Combine(folder, "ShareKIT")) ? folder : null;
            } catch (Exception) { return null; }
        }

        private static Stream OpenPackage(string url)
        {
            if (url == WindowsUrl) return OpenShared(Self);
            string root = Drawer();
            if (root == null) return null;
            foreach (string[] f in Package())
                if (url == f[1]) return OpenShared(Path.Combine(root, f[2]));
            return null;
        }

        private static bool Have(string url)
        {
            using (Stream s = OpenPackage(url)) return s != null;
        }

        private static byte[] PageBytes()
        {
            int have = 1 << 21;                        // its own page, always
            for (int i = 0; i < pageFiles.Length; i++)
                if (Have(pageFiles[i])) have |= 1 << i;
            if ((have & (1 << 4 | 1 << 5 | 1 << 6 | 1 << 7 | 1 << 8)) != 0)
                have |= 1 << 11;
            var sb = new StringBuilder();
            for (int i = 0; i < Page.Text.Length; i++)
            {
                int n = Page.Needs[i];
                if ((n & ~have & ~(1 << 15)) != 0) continue;
                if ((n & (1 << 15)) != 0 && (have & 0x0F) == 0x0F) continue;
                sb.Append(Page.Text[i]);
            }
            return Wire.Bytes(sb.ToString());
        }

        private static ZipOut Zip()
        {
            if (Drawer() == null) return null;
            var files = new List<ZipEntry>();
            foreach (string[] f in Package())
            {
                // A destination starting with ../ lies beside the ShareKIT
                // folder in the archive; all else goes inside it.
                string name = f[2].StartsWith("../") ? f[2].Substring(3)
                            : "ShareKIT/" + f[2];
                AddZip(files, f[1], name, f[0] == "x");
            }
            return new ZipOut(files);
        }

        private static void AddZip(List<ZipEntry> files, string url, string name, bool program)
        {
            long size; using (Stream s = OpenPackage(url)) { if (s == null) return; size = s.Length; }
            files.Add(new ZipEntry { Name = name, Size = size, Program = program,
                                     Open = delegate { return OpenPackage(url); }});
        }

        private void HandleGet()
        {
            int e = 0;
            for (; 4 + e < headerLength && e < 31; e++)
            {
                byte b = header[4 + e];
                if (b == 32 || b == 13 || b == 10) break;
            }
            string path = Wire.Text(header, 4, e);

            if (path == "/")
            {
                // The page lists what this drawer can offer.
                byte[] page = PageBytes();
                StartServing(string.Format(OkHeader, "text/html", page.Length),
                             new MemoryStream(page), page.Length);
                return;
            }

            string type = path.EndsWith(".txt") || path.EndsWith(".readme")
                ? "text/plain; charset=iso-8859-1" : "application/octet-stream";
            Stream f;
            try
            {
                if (path == "/ShareKIT.zip")
                { f = Zip(); type = "application/zip"; }
                else f = OpenPackage(path);
            }
            catch (Exception) { f = null; }
            if (f == null)
            { SendLine(Client, notFound);
              CloseClient(); return; }

            StartServing(string.Format(OkHeader, type, f.Length), f, f.Length);
        }

        private void ServeData()
        {
            if (bufferSent == bufferUsed)                       // refill
            {
                long more = Math.Min(serveLeft, buffer.Length);
                int n;
                try { n = more > 0 ? serving.Read(buffer, 0, (int)more) : 0; }
                catch (IOException) { n = 0; }                  // short on purpose
                if (n <= 0) { EndServing(); return; }
                bufferUsed = n; bufferSent = 0; serveLeft -= n;
            }
            SocketError e;
            int sent = Client.Send(buffer, bufferSent,
                                   bufferUsed - bufferSent, SocketFlags.None, out e);
            if (e == SocketError.WouldBlock) return;
            if (e != SocketError.Success) { EndServing(); return; }
            bufferSent += sent;
            progressed = true;
            if (bufferSent == bufferUsed && serveLeft == 0) EndServing();
        }

        private void ReadHeaders()
        {
            int want = 1024 - headerLength;
            if (want == 0)
            {
                if (IsGet()) { HandleGet(); return; }
                Reject("SKIT/1 ERROR headers too long\n\n",
                       Texts.RecvTooLong);
                return;
            }
            SocketError e;
            int n = Client.Receive(header, headerLength, want, SocketFlags.None, out e);
            if (e == SocketError.WouldBlock) return;
            if (e != SocketError.Success || n <= 0) { CloseClient(); return; }
            headerLength += n;
            progressed = true;

            int end = Wire.HeaderEnd(header, headerLength, ref headerScan);
            if (end == 0) return;

            if (IsGet()) { HandleGet(); return; }
            if (end != headerLength)
            { Reject("SKIT/1 ERROR data before accept\n\n",
                     Texts.RecvDidNotWait); return; }
            HandleOffer();
        }

        public bool Init(int port, string receiveDir)
        {
            ReceiveDir = receiveDir;
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                                   ProtocolType.Tcp);
            try { s.Bind(new IPEndPoint(IPAddress.Any, port)); s.Listen(2); s.Blocking = false; }
            catch (SocketException) { s.Close(); return false; }
            Listener = s;
            return true;
        }

        public void Shutdown()
        {
            if (State == RecvState.Data) DropPartFile();
            if (serving != null) serving.Close();
            serving = null;
            // A browser being served gets no protocol line.
            if (State != RecvState.Serving)
                SendLine(Client, "SKIT/1 ERROR ShareKIT was closed\n\n");
            CloseClient();
            if (Waiting != null) Close(Waiting);
            Waiting = null;
            if (Listener != null) Listener.Close();
            Listener = null;
        }

        // Deal with a connection that arrived while another is being worked
        // on: a GET gets the busy page, anything else gets the one-line
        // refusal. Returns 1 once answered, 0 when nothing has arrived yet
        // and -1 when the connection failed. Does nothing about keeping the
        // socket beyond reporting whether it should be.
        private int HearWhileBusy(Socket s)
        {
            // Enough to settle the question - a GET or not - and no more.
            byte[] b = new byte[64]; string reply = null; SocketError e = SocketError.Success;
            int rounds = 1024 / b.Length;
            for (int i = 0; i < rounds; i++)
            {
                int n = s.Receive(b, 0, b.Length, SocketFlags.None, out e);
                if (e != SocketError.Success || n <= 0) break;
                if (reply == null)
                    reply = n >= 4 && b[0] == 'G' && b[1] == 'E' &&
                            b[2] == 'T' && b[3] == ' ' ? busyPage : "SKIT/1 BUSY\n\n";
            }
            if (reply != null) { SendLine(s, reply); return 1; }
            if (e != SocketError.WouldBlock) return -1;
            return 0;               // nothing yet - wait for the rest
        }

        private void TakeClient(Socket s)
        {
            try { clientAddress = ((IPEndPoint)s.RemoteEndPoint).Address; }
            catch (SocketException) { clientAddress = null; }
            Client = s;
            State = RecvState.Headers;
            headerLength = headerScan = 0;
            lastActivity = Wire.Now;
        }

        private void AcceptConnection()
        {
            Socket s;
            try { s = Listener.Accept(); }
            catch (SocketException) { return; }
            s.Blocking = false;
            if (Client == null && !BusyElsewhere) { TakeClient(s); return; }
            if (HearWhileBusy(s) == 0 && Waiting == null)
            { Waiting = s; waitingSince = Wire.Now; return; } // a second may wait for its turn
            Close(s);
        }

        private void HearWaiting()
        {
            Socket s = Waiting; Waiting = null;
            // The first conversation may be over by now - then the waiter
            // is used, else it is refused.
            if (Client == null && !BusyElsewhere) { TakeClient(s); return; }
            HearWhileBusy(s); Close(s);
        }

        public void Process(List<Socket> readable, List<Socket> writable)
        {
            if (Waiting != null && readable.Contains(Waiting)) HearWaiting();
            if (Listener != null && readable.Contains(Listener)) AcceptConnection();
            if (Client != null && State == RecvState.Serving)
            {
                if (readable.Contains(Client))
                {
                    // A browser closing early shows as readability too, and
                    // recv then fails with a reset - ending the serve is the
                    // point, not an error to report.
                    SocketError e;
                    int n = Client.Receive(header, 0, 64, SocketFlags.None, out e);
                    if (e != SocketError.WouldBlock && (e != SocketError.Success || n <= 0))
                    { EndServing(); return; }
                }
                if (writable.Contains(Client)) ServeData();
                return;
            }
            if (Client == null || !readable.Contains(Client)) return;
            switch (State)
            {
            case RecvState.Headers: ReadHeaders(); break;
            case RecvState.Offered:                              // the sender left first
            {
                SocketError e;
                Client.Receive(header, 0, 16, SocketFlags.None, out e);
                CloseClient();
                SetStatus(Texts.RecvWithdrawn);
                NoteFinished();
                break;
            }
            case RecvState.Data: ReadData(); break;
            }
        }

        public void Tick(long now)
        {
            if (progressed) { lastActivity = now; progressed = false; }
            if (Waiting != null && now - waitingSince > WaitSecs)
            { Close(Waiting); Waiting = null; }
            switch (State)
            {
            case RecvState.Headers:
                if (now - lastActivity > IdleSecs)
                {
                    if (headerLength == 0) { CloseClient(); break; }   // a probe, not a failure
                    Reject("SKIT/1 ERROR timeout\n\n",
                           Texts.RecvNoOffer);
                }
                break;
            case RecvState.Offered:
                if (now - offeredAt > DecisionSecs)
                {
                    Status = "No answer to " + shownName + " from " + SenderName;
                    NoteFinished();
                    SendLine(Client, "SKIT/1 DECLINE timeout\n\n");
                    CloseClient(); SetStatus(Texts.RecvTimedOut);
                }
                break;
            case RecvState.Data:
                if (now - lastActivity > IdleSecs)
                    AbortTransfer("SKIT/1 ERROR timeout\n\n",
                        Texts.RecvSenderStopped);
                break;
            case RecvState.Serving:
                if (now - lastActivity > IdleSecs) EndServing();
                break;
            }
        }

        // Throw away everything belonging to the transfer in progress.
        // True when there was one to cancel.
        public bool Cancel()
        {
            if (State != RecvState.Data) return false;
            string note = "Cancelled " + shownName + " from " + SenderName;
            AbortTransfer("SKIT/1 ERROR cancelled\n\n",
                          Texts.RecvCancelledPartial);
            runCount = 0;               // the run dies with the drag
            Summary = note;
            return true;
        }

        public bool OfferPending { get { return State == RecvState.Offered; } }

        // Something is coming in, so a send waits its turn (as Engine's Sender.Tick does).
        public bool Holding { get { return State != RecvState.Idle; } }

        // The offer being decided on continues the last drag - same sender,
        // same client, arrived promptly, and still going to the same folder.
        // A clipboard offer is never a run member.
        public bool InRun
        {
            get
            {
                return clip == null && runCount > 0 && SenderId == runSender &&
                       Equals(clientAddress, runAddress) &&
                       offeredAt - runDoneAt <= RunGapSecs && InLastDrawer;
            }
        }

        // This offer needs no second thought: it is trusted and not for
        // another drawer (or is clipboard text), or it is a run member.
        public bool Unasked(bool trusted)
        {
            return OfferPending && ((trusted && (clip != null || !toOther)) || InRun);
        }

        // Run members arrive in LastFile's folder, so a drag to another
        // drawer does not land without the question.
        private bool InLastDrawer
        {
            get
            {
                try { return LastFile.Length > 0 && string.Equals(Path.GetDirectoryName(LastFile),
                        Path.GetDirectoryName(Path.Combine(Path.GetFullPath(dir), "x")),
                        StringComparison.OrdinalIgnoreCase); }
                catch (Exception) { return false; }
            }
        }

        // A transfer is under way the window cannot walk away from - so the
        // FolderKIT set must not be disabled over one.
        public bool Moving
        {
            get { return State == RecvState.Headers ||
                         State == RecvState.Data || State == RecvState.Serving; }
        }
    }
}
