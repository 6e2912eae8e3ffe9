/*
 * Test helper that runs one Engine on its own temporary settings folder and inbox, and records
 * each status, offer, received file, clip and peer list the Engine reports. Event handlers and
 * Sees lock the Copy, so a test can poll the recorded values while the Engine reports them.
 * WaitFor polls such a check until it holds or times out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ShareKIT;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShareKIT.Tests
{
    // An Engine as Program starts it, with its own settings folder; what it reports is recorded.
    class Copy : IDisposable
    {
        public readonly Engine Engine;
        public readonly string Dir, Inbox;
        public readonly List<string> Statuses = new List<string>(), Offers = new List<string>(),
                                     Files = new List<string>(), Clips = new List<string>();
        public List<Peer> Peers = new List<Peer>();

        public Copy(string name)
        {
            // This sets a process-wide variable, so every Copy in the test run shares it.
            Environment.SetEnvironmentVariable("SHAREKIT_ANNOUNCE", "127.255.255.255");
            Dir = Path.Combine(Path.GetTempPath(), "sharekit-" + Guid.NewGuid().ToString("n"));
            Inbox = Path.Combine(Dir, "in");
            Directory.CreateDirectory(Inbox);
            var store = new Store(Dir);
            store.SavePrefs(new Prefs { Name = name, ReceiveDir = Inbox });
            Engine = new Engine(store);
            Engine.StatusChanged += t => { lock (this) Statuses.Add(t); };
            // Null offers are dropped, so Offers only grows with real offers.
            Engine.OfferChanged += t => { lock (this) if (t != null) Offers.Add(t); };
            Engine.FileReceived += p => { lock (this) Files.Add(p); };
            Engine.ClipReceived += t => { lock (this) Clips.Add(t); };
            // Each report replaces the whole list instead of adding to it.
            Engine.PeersChanged += l => { lock (this) Peers = l; };
            // The test fails here unless Start returns null.
            Assert.Null(Engine.Start());
        }

        public static void WaitFor(Func<bool> done, string what)
        {
            // The check runs every 100 ms, up to 300 times (about 30 seconds). The final assert
            // checks once more, so a late success still passes.
            for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(100);
            Assert.True(done(), "timed out waiting for " + what);
        }

        public bool Sees(Copy other) { lock (this) return Peers.Exists(p => p.Id == other.Engine.Id); }

        public void Dispose()
        {
            Engine.Stop();
            // An IOException while deleting the folder is ignored, so leftover files never fail
            // teardown.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
