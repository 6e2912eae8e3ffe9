/*
 * Holds a queue of files and clipboard texts and sends one at a time over a non-blocking TCP
 * socket. Tick starts the first job that is not held, as long as nothing is being received and any
 * retry delay is over; Start opens the data and connects. The caller's select, set up by
 * PrepareWait, drives Process through Connecting, Offered (the offer header goes out and a reply
 * is awaited), Data after ACCEPT, and Finishing once every byte is written; DONE ends it. Tick
 * also times out each state. End closes everything and sets Summary, Sent and Finished for the
 * caller to collect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ShareKIT
{
    // The sending side: a queue of files and clipboard texts, each offered to its machine over
    // TCP ("SKIT/1 OFFER"), sent once accepted and done when the receiver says DONE. Never blocks:
    // Engine's loop selects on the socket and calls Process and Tick.
    class Sender
    {
        /// <summary>
        /// AnswerSecs and StallSecs follow the receiver's own limits plus a margin, so the receiver
        /// gives up first. QueueMax counts held jobs too.
        /// </summary>
        public const int QueueMax = 64, BusyTries = 15, ConnectSecs = 10,
                         AnswerSecs = Receiver.DecisionSecs + 15, StallSecs = Receiver.IdleSecs + 5;

        /// <summary>
        /// A job has either Path or Clip. Held jobs wait for Release or DropHeld; Tries counts BUSY
        /// replies.
        /// </summary>
        class Job { public string Path, Clip; public uint Peer; public bool Held; public int Tries; }

        public uint OwnId;
        public string OwnName = "";
        public SendState State = SendState.Idle;
        public uint PeerId, PercentDone;
        public string Status = "", Summary = "";
        /// <summary>
        /// Changed and Finished are set here and never cleared here.
        /// </summary>
        public bool Changed, Finished, Sent;     // Sent: the last transfer that finished arrived whole

        /// <summary>
        /// Passed in by the caller; its length is the most one read takes from the data.
        /// </summary>
        readonly byte[] buffer;
        readonly List<Job> queue = new List<Job>();
        /// <summary>
        /// A reply header longer than 256 bytes ends the transfer as an odd reply.
        /// </summary>
        readonly byte[] reply = new byte[256];
        readonly Random jitter = new Random();
        Job job;
        Socket socket;
        Stream data;
        string peerName = "", shown = "";
        int peerPort;
        /// <summary>
        /// loaded counts bytes read from data, sent counts bytes accepted by the socket, since is
        /// the Wire.Now of the last progress, and retryAt delays the next Start after BUSY.
        /// </summary>
        long size, loaded, sent, since, retryAt;
        byte[] offer;
        /// <summary>
        /// chunk is the number of bytes now in buffer and chunkSent how many of them went out;
        /// replyScan is HeaderEnd's place in reply.
        /// </summary>
        int offerSent, chunk, chunkSent, replyLength, replyScan;
        /// <summary>
        /// Consecutive successful files to one machine, each within Receiver.RunGapSecs of the
        /// last, reported as one summary.
        /// </summary>
        uint runPeer;                            // consecutive files that reached one machine
        int runCount;
        long runBytes, runDoneAt;

        public Sender(byte[] sharedBuffer) { buffer = sharedBuffer; }

        public bool Busy { get { return State != SendState.Idle; } }
        public bool Waiting { get { return queue.Exists(delegate(Job j) { return !j.Held; }); } }

        /// <summary>
        /// False when the queue is full; the job is then not added.
        /// </summary>
        public bool Enqueue(string path, uint peerId, bool held)
        {
            if (queue.Count >= QueueMax) return false;
            queue.Add(new Job { Path = path, Peer = peerId, Held = held });
            return true;
        }

        public bool EnqueueClip(string text, uint peerId, bool held)
        {
            if (queue.Count >= QueueMax) return false;
            queue.Add(new Job { Clip = text, Peer = peerId, Held = held });
            return true;
        }

        // The held batch goes to its own machine, then to each other one in more.
        public void Release(uint[] more)
        {
            // With held A and B for machine 5 and more = {5, 7, 9}, A and B are released for 5,
            // then A7, B7, A9 and B9 are appended. Copies stop silently at QueueMax.
            List<Job> held = queue.FindAll(delegate(Job j) { return j.Held; });
            foreach (Job j in held) j.Held = false;
            foreach (uint id in more)
                foreach (Job j in held)
                    if (id != j.Peer && queue.Count < QueueMax) queue.Add(new Job { Path = j.Path, Clip = j.Clip, Peer = id });
        }

        public void DropHeld() { queue.RemoveAll(delegate(Job j) { return j.Held; }); }

        static Peer Find(Discover discover, uint id)
        {
            foreach (Peer p in discover.Peers) if (p != null && p.Id == id) return p;
            return null;
        }

        // Stops the transfer under way with the rest of its drop, or else everything queued.
        public void Cancel(Discover discover)
        {
            // When idle, only released jobs go; a held batch survives. The status changes only if
            // something was removed.
            if (State == SendState.Idle) {
                if (queue.RemoveAll(delegate(Job j) { return !j.Held; }) > 0) SetStatus(Texts.SendCancelled);
                return;
            }
            Peer p = Find(discover, PeerId);
            // Drops every released job for the same machine, then ends the current one.
            DropRest();
            End(p != null ? string.Format(Texts.SendCancelledTo, shown, p.Name) : string.Format(Texts.SendCancelledFile, shown), false);
        }

        void DropRest()
        {
            uint peer = PeerId;
            queue.RemoveAll(delegate(Job j) { return j.Peer == peer && !j.Held; });
        }

        void SetStatus(string text) { Status = text; Changed = true; }

        void Close()
        {
            if (socket != null) socket.Close();
            if (data != null) data.Close();
            socket = null; data = null; job = null;
            // Back to Idle, so the next Tick can start another job.
            State = SendState.Idle;
        }

        // A transfer over: ok or not, it goes to the history.
        void End(string text, bool ok)
        {
            // Three files to one machine, each within the gap, give runCount 1, 2, 3; the third
            // reports all three and their total. A clipboard success leaves the run untouched, and
            // any failure resets it.
            if (ok && job.Clip == null) {            // clipboard text is never a run member
                if (runCount > 0 && runPeer == PeerId && Wire.Now - runDoneAt <= Receiver.RunGapSecs) { runCount++; runBytes += size; }
                else { runCount = 1; runBytes = size; runPeer = PeerId; }
                runDoneAt = Wire.Now;
                if (runCount > 1) text = string.Format(Texts.SendSentRun, runCount, Wire.FormatSize(runBytes), peerName);
            } else if (!ok) runCount = 0;
            // Close comes before the flags, so a caller seeing Finished also sees State Idle.
            Close();
            Sent = ok;
            Summary = text;
            Finished = true;
            SetStatus(text);
        }

        public void PrepareWait(List<Socket> read, List<Socket> write, List<Socket> fail)
        {
            if (socket == null) return;
            // A pending connect completes as writable or failed. Once connected, the socket is
            // read for replies, and written only while there is offer or data left.
            if (State == SendState.Connecting) { write.Add(socket); fail.Add(socket); return; }
            read.Add(socket);
            if (State == SendState.Data || (State == SendState.Offered && offerSent < offer.Length)) write.Add(socket);
        }

        public void Tick(Discover discover, long now, bool receiving)
        {
            switch (State) {
            case SendState.Idle:
                // Never while receiving, and not before retryAt after a BUSY.
                if (!receiving && now >= retryAt) Start(discover, now);
                break;
            case SendState.Connecting:
                if (now - since > ConnectSecs) End(string.Format(Texts.SendUnreachable, peerName, peerPort), false);
                break;
            case SendState.Offered:
                if (now - since > AnswerSecs) End(string.Format(Texts.SendNoAnswer, peerName), false);
                break;
            // Covers Data and Finishing, where since moves with each send, so StallSecs measures
            // silence, not total time.
            default:
                if (now - since > StallSecs) End(string.Format(Texts.SendStopped, peerName, shown), false);
                break;
            }
        }

        void Start(Discover discover, long now)
        {
            // The first released job; held ones are skipped where they stand.
            int i = queue.FindIndex(delegate(Job j) { return !j.Held; });
            if (i < 0) return;
            job = queue[i];
            queue.RemoveAt(i);
            // File names are capped at 107 characters with the extension kept; clipboard text is
            // offered as "Clipboard".
            string name = job.Clip != null ? "Clipboard" : Wire.FitName(Path.GetFileName(job.Path), 107);
            shown = Wire.Mark(name);
            PeerId = job.Peer;
            PercentDone = 0;
            Peer p = Find(discover, job.Peer);
            // The machine left the list, so the job ends without a connection.
            if (p == null) { End(Texts.SendGone, false); return; }
            peerName = p.Name;
            peerPort = p.Port;

            StringBuilder h = new StringBuilder("SKIT/1 OFFER\nId: ").Append(OwnId.ToString("x8"));
            if (job.Clip != null) {
                // Size counts UTF-8 bytes, not characters.
                byte[] text = Encoding.UTF8.GetBytes(job.Clip);
                data = new MemoryStream(text, false);
                size = text.Length;
            } else {
                try {
                    // The size is read once here; if the file later shrinks, a read comes up short
                    // and the send fails.
                    data = new FileStream(job.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    size = data.Length;
                    h.Append("\nDate: ").Append(Wire.DateStamp(File.GetLastWriteTime(job.Path)));
                } catch (Exception) { End(string.Format(Texts.SendCannotOpen, shown), false); return; }
                if (size == 0) { End(string.Format(Texts.SendEmpty, shown), false); return; }
                // Sizes from 4294967295 bytes up are refused.
                if (size >= 4294967295L) { End(string.Format(Texts.SendTooBig, shown), false); return; }
            }
            h.Append("\nSize: ").Append(size).Append("\nFile: ").Append(name).Append("\nName: ").Append(OwnName);
            if (job.Clip != null) h.Append("\nClip: utf-8");
            else if (p.Pick.Length > 0) h.Append("\nTo: ").Append(p.Pick);
            offer = Wire.Bytes(h.Append("\n\n").ToString());
            offerSent = replyLength = replyScan = chunk = chunkSent = 0;
            loaded = sent = 0;

            try {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Blocking = false;
            } catch (SocketException) { End(Texts.SendNoSocket, false); return; }
            // Connecting and since are set before Connect, so ConnectSecs runs from here.
            State = SendState.Connecting;
            since = now;
            try { socket.Connect(new IPEndPoint(p.Address, p.Port)); }
            catch (SocketException e) {
                // A non-blocking connect reports WouldBlock or InProgress while pending. Any other
                // error is a failure.
                if (e.SocketErrorCode != SocketError.WouldBlock && e.SocketErrorCode != SocketError.InProgress)
                { End(string.Format(Texts.SendUnreachable, peerName, peerPort), false); return; }
            }
            SetStatus(string.Format(Texts.SendConnecting, peerName));
        }

        public void Process(List<Socket> read, List<Socket> write, List<Socket> fail)
        {
            if (socket == null) return;
            if (State == SendState.Connecting) {
                if (!write.Contains(socket) && !fail.Contains(socket)) return;
                // Writable alone does not prove success, so the socket's pending error is read as
                // well.
                if (fail.Contains(socket) || (int)socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error) != 0)
                { End(string.Format(Texts.SendUnreachable, peerName, peerPort), false); return; }
                State = SendState.Offered;
                // since restarts, so AnswerSecs counts from the connection, not from Start.
                since = Wire.Now;
                SetStatus(string.Format(Texts.SendWaiting, peerName));
            }
            // The reply is read first and may end the transfer, so socket is checked again before
            // writing.
            if (read.Contains(socket)) ReadReply();
            // In Offered the offer is tried even without a write signal, as on the call where the
            // connection completes; SendOffer simply returns on WouldBlock.
            if (socket == null || !(write.Contains(socket) || State == SendState.Offered)) return;
            if (State == SendState.Offered) SendOffer();
            else if (State == SendState.Data) SendData();
        }

        void SendOffer()
        {
            SocketError e;
            // Partial sends add up in offerSent. Once it equals the offer length, PrepareWait
            // stops asking for write readiness.
            int n = socket.Send(offer, offerSent, offer.Length - offerSent, SocketFlags.None, out e);
            if (e == SocketError.WouldBlock) return;
            if (e != SocketError.Success) { End(string.Format(Texts.SendBroke, peerName), false); return; }
            offerSent += n;
        }

        // Sends until the socket is full, a megabyte at most per round so the loop stays lively.
        void SendData()
        {
            for (int round = 0; round < 64; round++) {
                // A new chunk is read only when the last one has fully gone, so unsent bytes in
                // buffer are never overwritten.
                if (chunkSent == chunk) {
                    int want = (int)Math.Min(buffer.Length, size - loaded);
                    // Nothing left to read: finished on this side, waiting for DONE.
                    if (want == 0) { State = SendState.Finishing; return; }
                    int n;
                    try { n = data.Read(buffer, 0, want); } catch (IOException) { n = 0; }
                    if (n <= 0) { End(Texts.SendReadFailed, false); return; }     // read error, or it shrank
                    loaded += n; chunk = n; chunkSent = 0;
                }
                SocketError e;
                int s = socket.Send(buffer, chunkSent, chunk - chunkSent, SocketFlags.None, out e);
                if (e == SocketError.WouldBlock) return;
                if (e != SocketError.Success) { End(string.Format(Texts.SendBroke, peerName), false); return; }
                chunkSent += s; sent += s;
                since = Wire.Now;
                // sent 512 of size 2048 gives 25; Changed is raised only when the whole percent
                // moves.
                uint percent = Wire.Percent(sent, size);
                if (percent != PercentDone) { PercentDone = percent; Changed = true; }
                if (sent == size) { State = SendState.Finishing; return; }
            }
        }

        /// <summary>
        /// Maps a receiver's ERROR reason to local text; an unknown reason gives null and the reply
        /// counts as odd.
        /// </summary>
        static string Reason(string word)
        {
            switch (word) {
            case "not enough space": return Texts.ReasonNoSpace;
            case "cannot save file": return Texts.ReasonCannotSave;
            case "disk write failed": return Texts.ReasonWriteFailed;
            case "ShareKIT was closed": return Texts.ReasonClosed;
            case "cannot rename": return Texts.ReasonCannotRename;
            case "timeout": return Texts.ReasonTimeout;
            default: return null;
            }
        }

        void ReadReply()
        {
            SocketError e;
            int n = socket.Receive(reply, replyLength, reply.Length - replyLength, SocketFlags.None, out e);
            if (e == SocketError.WouldBlock) return;
            if (e != SocketError.Success || n <= 0) { End(string.Format(Texts.SendBroke, peerName), false); return; }
            replyLength += n;
            // 0 until the blank line has arrived; replyScan spares rescanning earlier bytes.
            int end = Wire.HeaderEnd(reply, replyLength, ref replyScan);
            if (end == 0) {
                if (replyLength == reply.Length) End(string.Format(Texts.SendOdd, peerName, shown), false);
                return;
            }
            string line = Wire.Text(reply, 0, end).Split('\n')[0].TrimEnd('\r');
            // Counters reset for the next reply; any bytes after this header in the buffer are
            // discarded.
            replyLength = replyScan = 0;
            // "SKIT/1 ERROR not enough space" gives word "ERROR" and rest "not enough space".
            // "SKIT/1 DONE" gives "DONE" and "". A line without "SKIT/1 " gives "", which ends as
            // odd.
            string word = line.StartsWith("SKIT/1 ", StringComparison.Ordinal) ? line.Substring(7) : "";
            string rest = word.IndexOf(' ') > 0 ? word.Substring(word.IndexOf(' ') + 1) : "";
            if (rest.Length > 0) word = word.Substring(0, word.IndexOf(' '));

            // ACCEPT counts only once the whole offer has gone; arriving earlier it falls through
            // to the odd-reply ending.
            if (word == "ACCEPT" && State == SendState.Offered && offerSent == offer.Length) {
                State = SendState.Data;
                since = Wire.Now;
                int more = queue.FindAll(delegate(Job j) { return !j.Held; }).Count;
                SetStatus(more > 0 ? string.Format(Texts.SendMoreQueued, shown, peerName, more)
                                   : string.Format(Texts.SendSending, shown, peerName));
            } else if (word == "DONE" && State == SendState.Finishing) {
                End(string.Format(Texts.SendSent, shown, Wire.FormatSize(size), peerName), true);
            } else if (word == "DECLINE") {
                // A decline drops the rest of the batch for that machine; the reason "timeout" is
                // shown as no answer.
                DropRest();
                End(rest == "timeout" ? string.Format(Texts.SendNoAnswer, peerName)
                                      : string.Format(Texts.SendDeclined, peerName, shown), false);
            } else if (word == "BUSY" && State == SendState.Offered) {
                // The job returns to the front with one more try; the 15th BUSY gives up. Close
                // clears job, so it is held in again first.
                Job again = job;
                if (++again.Tries >= BusyTries) { End(string.Format(Texts.SendStayedBusy, peerName, shown), false); return; }
                Close();
                queue.Insert(0, again);
                // Next(3) gives 0 to 2, so the retry waits 1 to 3 seconds.
                retryAt = Wire.Now + 1 + jitter.Next(3);      // two machines sending to each other part ways
                SetStatus(string.Format(Texts.SendBusy, peerName));
            } else if (word == "ERROR" && rest == "cancelled") {
                DropRest();
                End(string.Format(Texts.SendPeerCancelled, peerName), false);
            } else if (word == "ERROR" && Reason(rest) != null) {
                // The same reason reads as a decline before data started and as a stop after.
                End(string.Format(State == SendState.Offered ? Texts.SendDeclined : Texts.SendStopped, peerName, shown)
                    + " - " + Reason(rest), false);
            } else End(string.Format(Texts.SendOdd, peerName, shown), false);
        }

        /// <summary>
        /// Closes without End, so nothing reaches Summary and Finished is not raised.
        /// </summary>
        public void Shutdown() { Close(); }
    }
}
