using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ShareKIT;
using Xunit;

namespace ShareKIT.Tests
{
    public class EngineTests
    {
        static byte[] Ask(int port, string request)
        {
            using (var c = new TcpClient("127.0.0.1", port))
            {
                c.ReceiveTimeout = 10000;
                byte[] r = Encoding.ASCII.GetBytes(request);
                c.GetStream().Write(r, 0, r.Length);
                var all = new MemoryStream();
                c.GetStream().CopyTo(all);
                return all.ToArray();
            }
        }

        static string Head(byte[] reply)
        {
            string text = Encoding.GetEncoding(28591).GetString(reply);
            int end = text.IndexOf("\r\n\r\n");
            return end < 0 ? text : text.Substring(0, end);
        }

        static byte[] Body(byte[] reply) { return reply.Skip(Head(reply).Length + 4).ToArray(); }

        [Fact]
        public void PrefsSurviveARestartAndUnknownLinesStay()
        {
            using (var a = new Copy("alpha"))
            {
                a.Engine.Post(() => { a.Engine.SetName("gamma"); a.Engine.SetDetails(true); a.Engine.ProNever(); });
                Copy.WaitFor(() => a.Engine.Store.LoadPrefs().Extra.Contains("ProNever=YES"), "the prefs");
                Prefs p = a.Engine.Store.LoadPrefs();
                Assert.Equal("gamma", p.Name);
                Assert.Equal(a.Inbox, p.ReceiveDir);
                Assert.Equal(Prefs.DefaultPort, p.Port);
                Assert.True(p.Details);
                File.WriteAllText(Path.Combine(a.Dir, "prefs"), "Port=0\nName=" + new string('x', 31) + "\nColour=blue\n");
                p = a.Engine.Store.LoadPrefs();
                Assert.Equal(Prefs.DefaultPort, p.Port);
                Assert.Equal("", p.Name);
                Assert.Equal("Colour=blue\n", p.Extra);
            }
        }

        [Fact]
        public void ReceiverReadsTheOfferHeadersAndRejectsBrokenOnes()
        {
            using (var b = new Copy("beta"))
            {
                using (var c = new TcpClient("127.0.0.1", b.Engine.Port))
                {
                    byte[] offer = Encoding.UTF8.GetBytes("SKIT/1 OFFER\nId: 1234abcd\nName: delta\nFile: notes.txt\nSize: 5\n\n");
                    c.GetStream().Write(offer, 0, offer.Length);
                    Copy.WaitFor(() => { lock (b) return b.Offers.Count > 0; }, "the offer to accept");
                    string shown = b.Offers[0];
                    Assert.Contains("delta", shown);
                    Assert.Contains("notes.txt", shown);
                    Assert.Contains("5 bytes", shown);
                }
                Copy.WaitFor(() => !b.Engine.Receiver.Holding, "the withdrawn offer");
                string big = Encoding.ASCII.GetString(Ask(b.Engine.Port, "SKIT/1 OFFER\nName: " + new string('a', 1100)));
                Assert.StartsWith("SKIT/1 ERROR headers too long", big);
                string eager = Encoding.ASCII.GetString(Ask(b.Engine.Port, "SKIT/1 OFFER\nId: 1\nFile: a\nSize: 3\n\nabc"));
                Assert.StartsWith("SKIT/1 ERROR data before accept", eager);
            }
        }

        [Fact]
        public void TwoCopiesSeeEachOther()
        {
            using (var a = new Copy("alpha"))
            using (var b = new Copy("beta"))
            {
                Copy.WaitFor(() => a.Sees(b) && b.Sees(a), "discovery");
                Peer seen; lock (a) seen = a.Peers.First(p => p.Id == b.Engine.Id);
                Assert.Equal("beta", seen.Name);
                Assert.Equal(Receiver.DirText(b.Inbox), seen.Drawers[0]);
                Assert.Contains("Everything works", a.Engine.CheckNetwork());
            }
        }

        [Fact]
        public void FilesAndClipboardTextArriveAndDeclineAndCancelAreReported()
        {
            using (var a = new Copy("alpha"))
            using (var b = new Copy("beta"))
            {
                Copy.WaitFor(() => a.Sees(b) && b.Sees(a), "discovery");
                string source = Path.Combine(a.Dir, "report.bin");
                byte[] data = new byte[300000];
                new Random(7).NextBytes(data);
                File.WriteAllBytes(source, data);
                DateTime stamp = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(source, stamp);
                uint to = b.Engine.Id;

                // Declined and cancelled first: an accepted file would make the next ones of
                // the same drag arrive unasked.
                int offers = b.Offers.Count;
                a.Engine.Post(() => a.Engine.Send(source, to, false));
                Copy.WaitFor(() => { lock (b) return b.Offers.Count > offers; }, "the offer to decline");
                b.Engine.Post(b.Engine.Decline);
                Copy.WaitFor(() => { lock (a) return a.Statuses.Any(s => s.Contains("beta declined")); }, "the decline");

                offers = b.Offers.Count;
                a.Engine.Post(() => a.Engine.Send(source, to, false));
                Copy.WaitFor(() => { lock (b) return b.Offers.Count > offers; }, "the offer to cancel");
                a.Engine.Post(a.Engine.Cancel);
                Copy.WaitFor(() => { lock (a) return a.Statuses.Any(s => s.StartsWith("Cancelled") && s.EndsWith(" to beta")); }, "the cancel");
                a.Engine.Post(() => a.Engine.Send(source, to, false));
                Copy.WaitFor(() => { lock (b) return b.Offers.Count == 3; }, "the offer to accept");
                b.Engine.Post(b.Engine.Accept);
                Copy.WaitFor(() => { lock (b) return b.Files.Count == 1; }, "the file");
                Assert.Equal(data, File.ReadAllBytes(b.Files[0]));
                Assert.True(Math.Abs((File.GetLastWriteTimeUtc(b.Files[0]) - stamp).TotalSeconds) < 1);

                a.Engine.Post(() => a.Engine.SendClip("one\ntwo", to, false));
                Copy.WaitFor(() => { lock (b) return b.Offers.Count == 4 || b.Clips.Count == 1; }, "the clip offer");
                if (b.Clips.Count == 0) b.Engine.Post(b.Engine.Accept);
                Copy.WaitFor(() => { lock (b) return b.Clips.Count == 1; }, "the clip");
                Assert.Equal("one\r\ntwo", b.Clips[0]);
                // The clip that follows the file to the same machine is not counted into its run.
                Copy.WaitFor(() => { lock (a) return a.Statuses.Any(s => s.StartsWith("Sent \u0001Clipboard\u0002 (")); }, "the clip's report");
                lock (a) Assert.DoesNotContain(a.Statuses, s => s.StartsWith("Sent 2 files"));

                // A later file for another drawer is asked about and counted apart from the run.
                string other = Path.Combine(b.Dir, "other");
                b.Engine.Post(() => { b.Engine.Receiver.AddDrawer("other", other, false); b.Engine.Discover.SetDrawers(b.Engine.Receiver.DrawerLabels()); });
                Copy.WaitFor(() => { lock (a) return a.Peers.Exists(p => p.Id == to && p.Drawers.Contains("other")); }, "the new drawer");
                int drawer; lock (a) drawer = Array.IndexOf(a.Peers.First(p => p.Id == to).Drawers, "other");
                offers = b.Offers.Count;
                a.Engine.Post(() => { a.Engine.PickDrawer(to, drawer); a.Engine.Send(source, to, false); });
                Copy.WaitFor(() => { lock (b) return b.Offers.Count > offers; }, "the offer for the other drawer");
                b.Engine.Post(b.Engine.Accept);
                Copy.WaitFor(() => { lock (b) return b.Files.Count == 2; }, "the second file");
                Assert.Equal(other, Path.GetDirectoryName(b.Files[1]));
                lock (b) Assert.DoesNotContain(b.Statuses, s => s.StartsWith("Received 2 files"));

                Assert.Single(Directory.GetFiles(b.Inbox));
            }
        }

        [Fact]
        public void TheDownloadPageServesTheProgramTheArchiveAndNothingElse()
        {
            string self = typeof(Engine).Assembly.Location;
            string drawer = Path.GetDirectoryName(Path.GetDirectoryName(self));
            using (var b = new Copy("beta"))
            {
                int port = b.Engine.Port;
                string page = Encoding.UTF8.GetString(Body(Ask(port, "GET / HTTP/1.0\r\n\r\n")));
                Assert.Contains("href=\"/Windows/ShareKIT.exe\"", page);
                Assert.DoesNotContain("ShareKIT.zip", page);
                byte[] exe = Ask(port, "GET /Windows/ShareKIT.exe HTTP/1.0\r\n\r\n");
                Assert.StartsWith("HTTP/1.0 200", Head(exe));
                Assert.Equal(File.ReadAllBytes(self), Body(exe));
                Assert.StartsWith("HTTP/1.0 404", Head(Ask(port, "GET /ShareKIT.zip HTTP/1.0\r\n\r\n")));
                Assert.StartsWith("HTTP/1.0 404", Head(Ask(port, "GET /nothing HTTP/1.0\r\n\r\n")));

                // In the drawer the release ships in, the Amiga files and the archive are offered too.
                Directory.CreateDirectory(Path.Combine(drawer, "Amiga"));
                File.WriteAllText(Path.Combine(drawer, "ShareKIT"), "an Amiga program");
                try
                {
                    page = Encoding.UTF8.GetString(Body(Ask(port, "GET / HTTP/1.0\r\n\r\n")));
                    Assert.Contains("href=\"/AmigaOS3/ShareKIT\"", page);
                    Assert.Contains("href=\"/ShareKIT.zip\"", page);
                    byte[] zip = Ask(port, "GET /ShareKIT.zip HTTP/1.0\r\n\r\n");
                    Assert.Contains("Content-Length: " + Body(zip).Length, Head(zip));
                    using (var archive = new ZipArchive(new MemoryStream(Body(zip))))
                    {
                        Assert.Equal(new[] { "ShareKIT/Windows/ShareKIT.exe", "ShareKIT/ShareKIT" },
                                     archive.Entries.Select(e => e.FullName).ToArray());
                        var got = new MemoryStream();
                        using (Stream s = archive.Entries[1].Open()) s.CopyTo(got);
                        Assert.Equal("an Amiga program", Encoding.ASCII.GetString(got.ToArray()));
                    }
                }
                finally
                {
                    File.Delete(Path.Combine(drawer, "ShareKIT"));
                    Directory.Delete(Path.Combine(drawer, "Amiga"));
                }
            }
        }

        [Fact]
        public void TheProgramStartsItsWindow()
        {
            Exception failed = null;
            var t = new Thread(() =>
            {
                try
                {
                    using (var a = new Copy("alpha"))
                    using (var form = new MainForm(a.Engine))
                    {
                        form.Show();
                        Application.DoEvents();
                        Assert.True(form.Visible);
                        // Showing Properties a second time must not grow the window again.
                        Button props = Find(form, "Properties");
                        var heights = new List<int>();
                        for (int i = 0; i < 4; i++)
                        {
                            props.PerformClick();
                            for (int j = 0; j < 5; j++) { Application.DoEvents(); Thread.Sleep(50); }
                            heights.Add(form.Height);
                        }
                        Assert.Equal(heights[0], heights[2]);
                        Assert.Equal(heights[1], heights[3]);
                    }
                }
                catch (Exception e) { failed = e; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            Assert.Null(failed);
        }

        static Button Find(Control c, string text)
        {
            foreach (Control child in c.Controls)
            {
                if (child is Button && child.Text == text) return (Button)child;
                Button b = Find(child, text);
                if (b != null) return b;
            }
            return null;
        }
    }
}
