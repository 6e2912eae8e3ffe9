using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ShareKIT
{
    // Keeps ShareKIT's own few files under ApplicationData.
    class Store
    {
        public const int TrustMax = 32;

        public readonly string Dir;

        static readonly Encoding utf8 = new UTF8Encoding(false);

        public Store(string dir)
        {
            Dir = dir != null ? dir
                              : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                             "ShareKIT");
        }

        string Read(string name)
        {
            try { return File.ReadAllText(Path.Combine(Dir, name), utf8); }
            catch (Exception) { return null; }
        }

        bool Write(string name, string text)
        {
            try {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(Path.Combine(Dir, name), text, utf8);
                return true;
            } catch (Exception) { return false; }
        }

        public uint LoadOrCreateId()
        {
            string text = Read("id");
            uint id;
            if (text != null && Wire.ParseHex(text.Trim(), out id) && id != 0) return id;
            return CreateId();
        }

        // A fresh id - the first run, and again when the network shows this one is already taken.
        public uint CreateId()
        {
            byte[] raw = new byte[4];
            uint id = 0;
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
                while (id == 0) {                                  // zero means no one yet, never an id
                    rng.GetBytes(raw);
                    id = BitConverter.ToUInt32(raw, 0);
                }
            }
            Write("id", id.ToString("x8") + "\n");
            return id;
        }

        // "Name=laptop\nReceiveDir=C:\...\n..." - missing or broken values fall back on what ShareKIT would
        // have chosen itself. ReceiveDir defaults to the Downloads folder *queried now*, so it follows
        // OneDrive's Known Folder Move.
        public Prefs LoadPrefs()
        {
            Prefs p = new Prefs();
            p.ReceiveDir = DownloadsFolder();

            string text = Read("prefs");
            if (text == null) return p;
            StringBuilder extra = new StringBuilder();

            foreach (string raw in text.Split('\n')) {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                int eq = line.IndexOf('=');
                string key = eq > 0 ? line.Substring(0, eq).Trim() : "";
                string val = eq > 0 ? line.Substring(eq + 1).Trim() : "";

                if (string.Equals(key, "Name", StringComparison.OrdinalIgnoreCase)) {
                    if (val.Length <= 30) p.Name = val;
                } else if (string.Equals(key, "ReceiveDir", StringComparison.OrdinalIgnoreCase)) {
                    if (val.Length > 0) p.ReceiveDir = val;
                } else if (string.Equals(key, "Port", StringComparison.OrdinalIgnoreCase)) {
                    uint port;
                    if (Wire.ParseUlong(val, out port) && port >= 1 && port <= 65535) p.Port = (int)port;
                } else if (string.Equals(key, "Details", StringComparison.OrdinalIgnoreCase)) {
                    bool d;
                    if (ParseBool(val, out d)) p.Details = d;
                } else {
                    extra.Append(line).Append('\n');               // keep what this version does not know about
                }
            }
            p.Extra = extra.ToString();
            return p;
        }

        static bool ParseBool(string v, out bool flag)
        {
            flag = false;
            string u = v.ToUpperInvariant();
            if (u == "YES" || u == "1" || u == "ON" || u == "TRUE") { flag = true;  return true; }
            if (u == "NO"  || u == "0" || u == "OFF"|| u == "FALSE") { flag = false; return true; }
            return false;
        }

        public bool SavePrefs(Prefs p)
        {
            return Write("prefs", "Name=" + p.Name + "\nReceiveDir=" + p.ReceiveDir +
                                  "\nPort=" + p.Port + "\nDetails=" + (p.Details ? "YES" : "NO") + "\n" + p.Extra);
        }

        // Trusted ids, one per line. An unreadable file is an empty list, a full one loses what does not fit.
        public List<uint> LoadTrust()
        {
            List<uint> ids = new List<uint>();
            string text = Read("trusted");
            if (text == null) return ids;
            foreach (string raw in text.Split('\n')) {
                uint id;
                if (Wire.ParseHex(raw.TrimEnd('\r'), out id) && id != 0 && !ids.Contains(id) && ids.Count < TrustMax) ids.Add(id);
            }
            return ids;
        }

        public bool SaveTrust(List<uint> ids)
        {
            StringBuilder text = new StringBuilder();
            foreach (uint id in ids) text.Append(id.ToString("x8")).Append('\n');
            return Write("trusted", text.ToString());
        }

        [DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags,
                                               IntPtr token, out IntPtr path);

        // The user's Downloads folder. QUERIED at every start, never remembered: OneDrive's Known Folder Move
        // moves it to C:\Users\<name>\OneDrive\Downloads and a hardcoded path goes wrong for everyone it moved.
        public static string DownloadsFolder()
        {
            IntPtr raw;
            try {
                if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out raw) == 0) {
                    string path = Marshal.PtrToStringUni(raw);
                    Marshal.FreeCoTaskMem(raw);
                    return path;
                }
            } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }   // not Windows (Mono)
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }
}
