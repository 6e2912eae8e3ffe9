/*
 * Keeps a table of up to 32 other machines heard on one UDP socket bound to port 8485, and
 * announces this machine from the same socket as a "SKIT/1 HERE" header block. Init opens the
 * socket non-blocking and announces once. After that the caller polls Process, which drains
 * waiting datagrams into Hear, and calls Tick with Wire.Now seconds to re-announce every 3 seconds
 * and drop machines silent for more than 10. Changed, OwnChanged and IdTaken are set here but
 * never cleared here, so whoever reads them resets them. Snapshot hands out sorted copies, not the
 * live entries.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ShareKIT
{
    // Another machine running ShareKIT, as its last announcement described it.
    class Peer
    {
        /// <summary>
        /// The announced Id; Hear never stores 0 or this machine's own id.
        /// </summary>
        public uint Id;
        public string Name = "";
        public int Kind, Look;
        public IPAddress Address;
        public int Port;                        // where it takes offers (TCP)
        public bool Trusted;
        public string[] Drawers = new string[0];
        public string Pick = "";                // the drawer chosen here, sent as an offer's To
        /// <summary>
        /// Wire.Now seconds of the last announcement heard; Tick measures GoneSecs from it.
        /// </summary>
        public long Heard;
        public uint Run;

        /// <summary>
        /// MemberwiseClone is shallow, so a copy shares the Drawers array and Address with the live
        /// entry.
        /// </summary>
        public Peer Copy() { return (Peer)MemberwiseClone(); }
    }

    // Finding the others: every copy announces itself on UDP port 8485 every few seconds and
    // lists whoever it hears. The announcements go to the LAN broadcast, or to the address in
    // SHAREKIT_ANNOUNCE (127.255.255.255 keeps them on this machine).
    class Discover
    {
        /// <summary>
        /// In Wire.Now seconds: announcing every 3 s, a machine is dropped after missing about
        /// three announcements in a row. MaxPeers bounds Peers; a newcomer beyond it is ignored
        /// until a slot frees.
        /// </summary>
        public const int UdpPort = 8485, AnnounceSecs = 3, GoneSecs = 10, MaxPeers = 32;

        public Socket Rx;
        public readonly Peer[] Peers = new Peer[MaxPeers];
        public bool Changed, OwnChanged, IdTaken;
        /// <summary>
        /// OwnAddress packs an IPv4 address big-endian into a uint, as FindOwnAddress builds it and
        /// Address unpacks it.
        /// </summary>
        public uint OwnId, OwnAddress;
        public int SendError = -1;              // 0 once an announcement left, else the socket error; -1 not tried

        string name = "", drawers = "";
        int tcpPort, look;
        uint run;                               // this run's own mark, which tells an echo from a twin id
        /// <summary>
        /// Far in the past, so the first Tick announces; halved so that now - lastAnnounce cannot
        /// overflow.
        /// </summary>
        long lastAnnounce = long.MinValue / 2;
        EndPoint target;
        readonly byte[] packet = new byte[1500];
        /// <summary>
        /// Every id ever added to Peers, never removed; PeersAway divides by its count.
        /// </summary>
        readonly List<uint> seen = new List<uint>();

        public bool Init(int tcpPort, uint id, string name, int look)
        {
            this.tcpPort = tcpPort; OwnId = id; this.name = name; this.look = look;
            byte[] r = new byte[4];
            // A fresh random mark each run, so two runs sharing an id can still be told apart.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(r);
            run = BitConverter.ToUInt32(r, 0);
            IPAddress to;
            string setting = Environment.GetEnvironmentVariable("SHAREKIT_ANNOUNCE");
            // A setting that does not parse as an address falls back to the limited broadcast
            // 255.255.255.255.
            target = new IPEndPoint(setting != null && IPAddress.TryParse(setting, out to) ? to : IPAddress.Broadcast, UdpPort);
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try {
                // ReuseAddress must be set before Bind to have any effect.
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                s.EnableBroadcast = true;
                s.Bind(new IPEndPoint(IPAddress.Any, UdpPort));
                // Non-blocking, so Process can check Available and never wait.
                s.Blocking = false;
            } catch (SocketException) { s.Close(); return false; }
            Rx = s;
            Announce();
            return true;
        }

        public static IPAddress Address(uint a)
        {
            // Unpacks OwnAddress: 0xC0A80105 gives 192.168.1.5.
            return new IPAddress(new byte[] { (byte)(a >> 24), (byte)(a >> 16), (byte)(a >> 8), (byte)a });
        }

        // The first IPv4 address of a working interface other than loopback, or 0.
        static uint FindOwnAddress()
        {
            try {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation u in n.GetIPProperties().UnicastAddresses) {
                        if (u.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(u.Address)) continue;
                        byte[] b = u.Address.GetAddressBytes();
                        return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
                    }
                }
            } catch (Exception) { }
            return 0;
        }

        public void Announce()
        {
            // Stamped before anything can fail, so a skipped or failed send still waits
            // AnnounceSecs before Tick tries again.
            lastAnnounce = Wire.Now;
            uint own = FindOwnAddress();
            // The own address is looked up again on each announcement, so a network change shows
            // within AnnounceSecs.
            if (own != OwnAddress) { OwnAddress = own; OwnChanged = true; }
            if (Rx == null) { SendError = -1; return; }
            // Id and Run go out as 8 hex digits, which is exactly what Hear's ParseHex with cap 8
            // reads back.
            byte[] b = Wire.Bytes("SKIT/1 HERE\nId: " + OwnId.ToString("x8") + "\nRun: " + run.ToString("x8") +
                                  "\nName: " + name + "\nPort: " + tcpPort + "\nKind: 0\nLook: " + look +
                                  "\nDrawers: " + drawers + "\n\n");
            try { Rx.SendTo(b, target); SendError = 0; }
            catch (SocketException e) { SendError = (int)e.SocketErrorCode; }
        }

        public void SetName(string n) { name = n; Announce(); }
        public void SetTcpPort(int port) { if (port != tcpPort) { tcpPort = port; Announce(); } }
        public void SetLook(int l) { if (l != look) { look = l; Announce(); } }

        // Receiver.DrawerLabels gives one label a line; '/' cannot be part of a folder name.
        public void SetDrawers(string labels)
        {
            // "Inbox\nPhotos" is sent as "Inbox/Photos"; Hear splits it on '/'.
            string d = labels.Replace('\n', '/');
            // Before Init the labels are only stored; the first announcement carries them.
            if (d != drawers) { drawers = d; if (Rx != null) Announce(); }
        }

        Peer Find(uint id)
        {
            foreach (Peer p in Peers) if (p != null && p.Id == id) return p;
            return null;
        }

        public void PickDrawer(uint id, int index)
        {
            Peer p = Find(id);
            if (p != null && index >= 0 && index < p.Drawers.Length) p.Pick = p.Drawers[index];
        }

        public void Process()
        {
            // Drains every waiting datagram; it stops when none is left or on any socket error
            // except ConnectionReset.
            while (Rx != null) {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try {
                    if (Rx.Available == 0) return;
                    n = Rx.ReceiveFrom(packet, ref from);
                } catch (SocketException e) {
                    if (e.SocketErrorCode == SocketError.ConnectionReset) continue;   // an ICMP answer to an earlier send
                    return;
                }
                // The sender's address comes from the datagram itself, not from any header.
                Hear(Wire.Text(packet, 0, n), ((IPEndPoint)from).Address);
            }
        }

        void Hear(string h, IPAddress from)
        {
            uint id, r, port, kind, l;
            if (!h.StartsWith("SKIT/1 HERE\n", StringComparison.Ordinal) || !Wire.ParseHex(Wire.HeaderValue(h, "Id", 8), out id) || id == 0)
                return;
            // A missing or bad Run leaves r at 0.
            Wire.ParseHex(Wire.HeaderValue(h, "Run", 8), out r);
            // Own id with this run's mark is our own broadcast echoed back; with another mark, a
            // different copy is using our id.
            if (id == OwnId) { if (r != run) IdTaken = true; return; }
            // A bad port drops the whole announcement, since no offer could reach that machine.
            if (!Wire.ParseUlong(Wire.HeaderValue(h, "Port", 5), out port) || port < 1 || port > 65535) return;
            if (!Wire.ParseUlong(Wire.HeaderValue(h, "Kind", 3), out kind) || kind >= Wire.KindLabels.Length) kind = 0;
            Wire.ParseUlong(Wire.HeaderValue(h, "Look", 5), out l);
            string n = Wire.Scrub(Wire.HeaderValue(h, "Name", 30) ?? "");
            // Room for 7 labels of up to 16 characters plus the separators; labels past the
            // seventh are cut below.
            string d = Wire.HeaderValue(h, "Drawers", 7 * 17) ?? "";
            string[] labels = d.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (labels.Length > 7) Array.Resize(ref labels, 7);

            Peer p = Find(id);
            // Only a new id claims a slot. The immediate reply means the newcomer need not wait
            // for our next timed announcement.
            if (p == null) {
                int free = Array.IndexOf(Peers, null);
                if (free < 0) return;
                p = Peers[free] = new Peer { Id = id };
                if (!seen.Contains(id)) seen.Add(id);
                Changed = true;
                Announce();                             // the newcomer sees this one at once
            }
            // Changed covers only what the list shows. A new Look or Run alone updates silently.
            if (p.Name != n || !from.Equals(p.Address) || p.Port != (int)port || p.Kind != (int)kind || string.Join("/", p.Drawers) != string.Join("/", labels))
                Changed = true;
            p.Name = n; p.Address = from; p.Port = (int)port; p.Kind = (int)kind; p.Look = (int)l;
            p.Drawers = labels; p.Run = r; p.Heard = Wire.Now;
            // The chosen drawer survives while still offered; otherwise it falls back to the first
            // label, or to "" when there are none.
            if (Array.IndexOf(labels, p.Pick) < 0) p.Pick = labels.Length > 0 ? labels[0] : "";
        }

        // Announces on time and forgets machines gone quiet - never the one a transfer runs with.
        public void Tick(long now, uint busyPeer)
        {
            if (now - lastAnnounce >= AnnounceSecs) Announce();
            for (int i = 0; i < Peers.Length; i++) {
                Peer p = Peers[i];
                // A machine busy in a transfer stays listed however long it is silent.
                if (p != null && p.Id != busyPeer && now - p.Heard > GoneSecs) { Peers[i] = null; Changed = true; }
            }
        }

        public List<Peer> Snapshot()
        {
            List<Peer> list = new List<Peer>();
            foreach (Peer p in Peers) if (p != null) list.Add(p.Copy());
            // By name ignoring case, then by id, so equal names keep a steady order.
            list.Sort(delegate(Peer a, Peer b) {
                int c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : a.Id.CompareTo(b.Id);
            });
            return list;
        }

        // Of the machines heard since the start, the percent no longer heard; 100 when none ever was.
        public int PeersAway()
        {
            if (seen.Count == 0) return 100;
            int here = 0;
            foreach (Peer p in Peers) if (p != null) here++;
            // With seen = 4 and one machine still listed: (4 - 1) * 100 / 4 = 75.
            return (seen.Count - here) * 100 / seen.Count;
        }

        public void Shutdown()
        {
            // Rx goes null, so a later Process or Announce sends and reads nothing.
            if (Rx != null) Rx.Close();
            Rx = null;
        }
    }
}
