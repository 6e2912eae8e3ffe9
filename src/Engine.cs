using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ShareKIT
{
    // The whole program behind its UI, moved to another thread. One loop owns the sockets, the receiver, the
    // sender and the discovery list - the window only sends it commands and reads what it publishes.
    class Engine
    {
        const int IdleWakeMicros   = 1000000;   // top-level waits when a false wake costs nothing
        const int RecentWakeMicros = 100000;
        const int MovingWakeMicros = 10000;     // while bytes move
        const int PortTries        = 16;

        // Why SendClip did not queue the text.
        public const int ClipEmpty   = 1;   // nothing to put on the clipboard
        public const int ClipTooLong = 2;   // more than ShareKIT sends in one go
        public const int ClipFull    = 3;   // the send queue is full

        public readonly Store Store;
        public Prefs Prefs;
        public uint Id;
        public string Name = "";
        public int Port;
        public List<uint> Trust;
        public readonly Discover Discover = new Discover();
        public Receiver Receiver;
        public Sender Sender;

        readonly byte[] buffer = new byte[16384];
        readonly Queue<Action> commands = new Queue<Action>();
        readonly Socket wake = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        readonly byte[] knock = new byte[1];
        readonly byte[] knocked = new byte[16];
        bool idMoved;

        int lastProgress = -2;

        // How busy this machine is. Receiving still shows for a few seconds after the data stops.
        const int RecvLookSecs = 3;
        long recvLookUntil;
        volatile int ownLook;

        EndPoint wakeAt;
        Thread thread;
        volatile bool running;

        // Raised on the engine thread.
        public event Action<string> StatusChanged, OfferChanged, HistoryAdded, FileReceived, ClipReceived;
        public event Action<int> ProgressChanged;
        public event Action<List<Peer>> PeersChanged;
        public event Action IdentityChanged, ProSent;

        public Engine(Store store)
        {
            Store = store;
            Receiver = new Receiver(buffer);
            Sender = new Sender(buffer);
        }

        // What a machine announced about how busy it is - this machine's own for id zero, and zero for
        // machines that have dropped off the list.
        public int LookOf(uint id)
        {
            if (id == 0) return ownLook;
            foreach (Peer peer in Discover.Peers)
                if (peer != null && peer.Id == id) return peer.Look;
            return 0;
        }

        // First hostname part, at most 30 characters. "Windows" on failure - a name is never empty.
        public static string HostName()
        {
            string name;
            try { name = Dns.GetHostName(); } catch (SocketException) { name = ""; }
            int cut = name.IndexOfAny(new char[] { '.', ' ' });
            if (cut >= 0) name = name.Substring(0, cut);
            if (name.Length > 30) name = name.Substring(0, 30);
            return name.Length > 0 ? name : "Windows";
        }

        public string ChooseName()
        {
            string wish = Prefs.Name.Trim();
            return Wire.Scrub(wish.Length > 0 ? wish : HostName());
        }

        // The next PortTries ports, skipping 8485 with its discovery socket - so a port in use between runs
        // is picked on the next start instead of failing.
        bool OpenReceiver()
        {
            for (int i = 0, port = Prefs.Port; i < PortTries && port <= 65535; i++, port++) {
                if (port == Discover.UdpPort) port++;
                if (Receiver.Init(port, Prefs.ReceiveDir)) { Port = port; return true; }
            }
            Port = 0;
            return false;
        }

        // Returns the message shown when ShareKIT cannot start.
        public string Start()
        {
            Prefs = Store.LoadPrefs();
            Trust = Store.LoadTrust();
            if (Id == 0) Id = Store.LoadOrCreateId();
            Name = ChooseName();

            if (!OpenReceiver())
                return "No transfer port is open - port " + Prefs.Port + " and the next ones are taken.";
            if (!Discover.Init(Port, Id, Name, 0)) {
                Receiver.Shutdown();
                return "ShareKIT could not listen for other machines (UDP port " + Discover.UdpPort + ").";
            }

            Sender.OwnId   = Id;
            Sender.OwnName = Name;
            SetDrawers();
            wake.Bind(new IPEndPoint(IPAddress.Loopback, 0));     // nothing on the LAN can wake the loop
            wakeAt  = wake.LocalEndPoint;
            running = true;
            thread  = new Thread(Loop);
            thread.IsBackground = true;                           // never keeps the process alive by itself
            thread.Name         = "ShareKIT engine";
            thread.Start();
            return null;
        }

        public void Stop()
        {
            running = false;
            if (thread != null) thread.Join(2000);
        }

        // Runs on the engine thread. The knock wakes the loop out of Select even with nothing on the network.
        public void Post(Action action)
        {
            lock (commands) commands.Enqueue(action);
            if (wakeAt != null) {
                try { wake.SendTo(knock, wakeAt); }
                catch (SocketException) { }
            }
        }

        public void Accept()
        {
            Receiver.Decide(true);
        }

        public void Decline()
        {
            Receiver.Decide(false);
        }

        // Remember the sender's id, then accept.
        public void Always()
        {
            if (Receiver.OfferPending && !Trust.Contains(Receiver.SenderId)) {
                if (Trust.Count < Store.TrustMax) { Trust.Add(Receiver.SenderId); Store.SaveTrust(Trust); Discover.Changed = true; }
                else if (HistoryAdded != null) HistoryAdded(Texts.TrustFull);
            }
            Receiver.Decide(true);
        }

        // Stops whichever side of a transfer is running - a receiver's, else a sender's.
        public void Cancel()
        {
            if (!Receiver.Cancel()) Sender.Cancel(Discover);
        }

        // A file or folder for a machine. False when the queue is full.
        public bool Send(string path, uint peerId, bool held)
        {
            return Sender.Enqueue(path, peerId, held);
        }

        public void Release(uint[] more)
        {
            Sender.Release(more);
        }

        public void DropHeld()
        {
            Sender.DropHeld();
        }

        public void SetTrusted(uint id, bool on)
        {
            if (on) { if (!Trust.Contains(id) && Trust.Count < Store.TrustMax) Trust.Add(id);
                      else if (!Trust.Contains(id) && HistoryAdded != null) HistoryAdded(Texts.TrustFull); }
            else    Trust.Remove(id);
            Store.SaveTrust(Trust);
            Discover.Changed = true;
        }

        // The name is chosen again and announced now - and the chosen name is shown, not what was asked for.
        public void SetName(string name)
        {
            Prefs.Name = name.Length > 30 ? name.Substring(0, 30) : name;
            Store.SavePrefs(Prefs);
            Name = ChooseName();
            Discover.SetName(Name);
            Sender.OwnName = Name;
            if (IdentityChanged != null) IdentityChanged();
        }

        // The drawers: the receiving folder and the known places, then announced again.
        void SetDrawers()
        {
            Receiver.ClearDrawers();
            Receiver.AddDrawer(ShareKIT.Receiver.DirText(Prefs.ReceiveDir), Prefs.ReceiveDir, false);
            Receiver.AddDrawer("Desktop",   Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), true);
            Receiver.AddDrawer("Downloads", Store.DownloadsFolder(), true);   // queried now - OneDrive may have moved it
            Receiver.AddDrawer("Documents", Environment.GetFolderPath(Environment.SpecialFolder.Personal), true);
            Receiver.AddDrawer("Pictures",  Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), true);
            Receiver.AddDrawer("Music",     Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), true);
            Receiver.AddDrawer("Videos",    Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), true);
            Discover.SetDrawers(Receiver.DrawerLabels());
        }

        // The whole text is checked when queued. 0 queued, or a reason that needs ShareKIT's own message.
        public int SendClip(string text, uint peerId, bool held)
        {
            if (string.IsNullOrEmpty(text)) return ClipEmpty;
            text = text.Replace("\r\n", "\n");                               // one platform's line ending
            if (Encoding.UTF8.GetByteCount(text) > 65536) return ClipTooLong;
            return Sender.EnqueueClip(text, peerId, held) ? 0 : ClipFull;
        }

        public void PickDrawer(uint id, int index)
        {
            Discover.PickDrawer(id, index);
        }

        public void SetReceiveDir(string dir)
        {
            Prefs.ReceiveDir = dir;
            Receiver.ReceiveDir = dir;
            SetDrawers();
            if (!Store.SavePrefs(Prefs) && StatusChanged != null) StatusChanged(Texts.PrefsNotSaved);
        }

        // "Don't show this window again": kept in the prefs among the lines Store does not know.
        const string ProNeverLine = "ProNever=YES\n";
        public void ProNever()
        {
            Post(delegate {
                if (!Prefs.Extra.Contains(ProNeverLine)) Prefs.Extra += ProNeverLine;
                Store.SavePrefs(Prefs);
            });
        }

        public void SetDetails(bool on)
        {
            Prefs.Details = on;
            Store.SavePrefs(Prefs);
        }

        // Changing the port mid-transfer would drop it - so it is refused then.
        public void SetPort(int port)
        {
            if (port == Port) return;
            if (Receiver.State != RecvState.Idle || Sender.Busy) {
                if (StatusChanged   != null) StatusChanged(Texts.PortInTransfer);
                if (IdentityChanged != null) IdentityChanged();               // the box shows the old number again
                return;
            }
            Receiver.Shutdown();
            if (Receiver.Init(port, Prefs.ReceiveDir)) { Port = port; Prefs.Port = port; Store.SavePrefs(Prefs); }
            else {
                if (StatusChanged != null) StatusChanged(Texts.PortFailed);
                Receiver.Init(Port, Prefs.ReceiveDir);                        // without this receiving stops, silently
            }
            Discover.SetTcpPort(Port);
            if (IdentityChanged != null) IdentityChanged();
        }

        public string CheckNetwork()
        {
            Discover.Announce();                                              // catches a fresh address first
            string address = Discover.OwnAddress != 0 ? Discover.Address(Discover.OwnAddress).ToString() : "";
            int percent = Discover.PeersAway();
            return NetCheck.Report(address, Discover.SendError, percent,
                                   Receiver.Listener != null,
                                   address.Length > 0 ? "http://" + address + ":" + Port : null);
        }

        void Status(string text) { if (text != lastStatus) { lastStatus = text; if (StatusChanged != null) StatusChanged(text); } }
        void Offer(string text)  { if (text != lastOffer)  { lastOffer  = text; if (OfferChanged  != null) OfferChanged(text); } }
        void Progress(int percent) { if (percent != lastProgress) { lastProgress = percent; if (ProgressChanged != null) ProgressChanged(percent); } }
        string lastStatus, lastOffer;

        void Loop()
        {
            List<Socket> read  = new List<Socket>();
            List<Socket> write = new List<Socket>();
            List<Socket> fail  = new List<Socket>();

            long stamp = Wire.Now;

            while (running) {
                read.Clear(); write.Clear(); fail.Clear();
                read.Add(wake);
                if (Discover.Rx              != null) read.Add(Discover.Rx);
                if (Receiver.Listener        != null) read.Add(Receiver.Listener);
                if (Receiver.Client          != null) read.Add(Receiver.Client);
                if (Receiver.Waiting         != null) read.Add(Receiver.Waiting);
                if (Receiver.State == RecvState.Serving) write.Add(Receiver.Client);

                Sender.PrepareWait(read, write, fail);

                bool moving = Receiver.Moving || Sender.Busy;
                int waitMicros = moving ? MovingWakeMicros
                               : (Wire.Now - stamp <= 10 ? RecentWakeMicros
                                                         : IdleWakeMicros);

                try {
                    if (read.Count + write.Count + fail.Count > 0)
                        Socket.Select(read.Count > 0 ? read : null, write.Count > 0 ? write : null,
                                      fail.Count > 0 ? fail : null, waitMicros);
                    else
                        Thread.Sleep(waitMicros / 1000);
                }
                catch (SocketException) { read.Clear(); write.Clear(); fail.Clear(); Thread.Sleep(10); }
                catch (ObjectDisposedException) { read.Clear(); write.Clear(); fail.Clear(); }

                long now = Wire.Now;

                // Drain the wake socket, run whatever was posted, then pump everything once.
                try { while (read.Contains(wake) && wake.Available > 0) wake.Receive(knocked); }
                catch (SocketException) { }
                while (true) {
                    Action action;
                    lock (commands) {
                        if (commands.Count == 0) break;
                        action = commands.Dequeue();
                    }
                    action();
                }

                Receiver.BusyElsewhere = Sender.Busy;       // before Process
                Receiver.Process(read, write);
                Receiver.Tick(now);

                // A machine already trusted is answered here, so the prompt only ever waits on a human.
                if (Receiver.Unasked(Trust.Contains(Receiver.SenderId))) Receiver.Decide(true);

                if (Receiver.Changed) {
                    Offer(Receiver.OfferPending ? Receiver.Status : null);
                    if (!Receiver.OfferPending) Status(Receiver.Status);       // don't talk over the offer
                    Progress(Receiver.State == RecvState.Data ? (int)Receiver.PercentDone : -1);
                    if (Receiver.GotFile && !Receiver.OfferPending && FileReceived != null) FileReceived(Receiver.LastFile);
                    Receiver.GotFile = false;
                    if (Receiver.GotClip && ClipReceived != null) ClipReceived(Receiver.ClipText);
                    Receiver.GotClip = false;
                    Receiver.Changed = false;
                }
                if (Receiver.Finished) { if (HistoryAdded != null) HistoryAdded(Receiver.Summary); Receiver.Finished = false; }

                Sender.Process(read, write, fail);
                if (Sender.Finished) {
                    if (HistoryAdded != null) HistoryAdded(Sender.Summary);
                    // The Pro note follows a send that arrived and has nothing queued after it.
                    if (Sender.Sent && !Sender.Waiting && !Prefs.Extra.Contains(ProNeverLine) && ProSent != null) ProSent();
                    Sender.Finished = false;
                }
                Sender.Tick(Discover, now, Receiver.State != RecvState.Idle);
                if (Sender.Changed) { Status(Sender.Status); Progress(Sender.Busy ? (int)Sender.PercentDone : -1); Sender.Changed = false; }

                Discover.Process();
                Discover.Tick(now, Sender.Busy ? Sender.PeerId : (Receiver.State == RecvState.Data ? Receiver.SenderId : 0));

                if (Discover.OwnChanged) { Discover.OwnChanged = false; if (IdentityChanged != null) IdentityChanged(); Discover.Changed = true; }
                if (Discover.IdTaken && !idMoved) {                          // our id is taken - a new one, once only
                    idMoved = true;
                    Id = Store.CreateId();
                    Discover.OwnId  = Id;
                    Sender.OwnId    = Id;
                    Discover.Announce();
                }
                Discover.IdTaken = false;

                if (Discover.Changed) {
                    Discover.Changed = false;
                    if (PeersChanged != null) {
                        List<Peer> peers = Discover.Snapshot();
                        foreach (Peer peer in peers) peer.Trusted = Trust.Contains(peer.Id);
                        PeersChanged(peers);
                    }
                }

                if (Receiver.State == RecvState.Data) recvLookUntil = now + RecvLookSecs;
                int look = 0;
                if (Receiver.OfferPending) look |= 2;      // offering
                if (now < recvLookUntil)   look |= 4;      // receiving
                if (Sender.Busy)           look |= 8;      // sending
                ownLook = look;
                Discover.SetLook(look);

                if (Receiver.State != RecvState.Idle || Sender.Busy || Sender.Waiting) stamp = now;
            }

            Sender.Shutdown();
            Receiver.Shutdown();
            Discover.Shutdown();
        }
    }
}
