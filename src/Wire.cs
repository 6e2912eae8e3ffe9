using System;
using System.Diagnostics;
using System.Text;

namespace ShareKIT
{
    // The settings Store keeps in its "prefs" file.
    class Prefs
    {
        // Off 8485, where discovery listens; Engine skips 8485 for an old prefs file that still names it.
        public const int DefaultPort = 8486;

        public string Name = "";
        public string ReceiveDir = "";
        public int Port = DefaultPort;
        public bool Details;
        public string Extra = "";          // lines this version does not know, kept as they were
    }

    // The small pieces the protocol, the files and the window share.
    static class Wire
    {
        // A marked name is held between these two, so Unmark can shorten it and nothing in it can
        // end the status line.
        const char MarkOpen = '\u0001', MarkClose = '\u0002';

        static readonly Encoding strictUtf8 = new UTF8Encoding(false, true);
        static readonly Encoding latin1 = Encoding.GetEncoding(28591);

        public static readonly string[] KindLabels = { "Windows", "Linux", "macOS", "AmigaOS", "MorphOS", "AROS" };
        static readonly string[] pictures = { "windows", "linux", "macos", "amiga", "morphos", "aros" };

        // Seconds, from a clock that never jumps with the wall clock.
        public static long Now
        {
            get { return Stopwatch.GetTimestamp() / Stopwatch.Frequency; }
        }

        // Control characters out, the ends trimmed.
        public static string Scrub(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s) if (!char.IsControl(c)) sb.Append(c);
            return sb.ToString().Trim();
        }

        public static bool ParseHex(string s, out uint value)
        {
            value = 0;
            if (string.IsNullOrEmpty(s) || s.Length > 8) return false;
            foreach (char c in s) {
                int d = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10
                      : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
                if (d < 0) return false;
                value = value << 4 | (uint)d;
            }
            return true;
        }

        // Decimal digits only, up to 4294967295.
        public static bool ParseUlong(string s, out uint value)
        {
            value = 0;
            if (string.IsNullOrEmpty(s) || s.Length > 10) return false;
            ulong v = 0;
            foreach (char c in s) {
                if (c < '0' || c > '9') return false;
                v = v * 10 + (uint)(c - '0');
            }
            if (v > uint.MaxValue) return false;
            value = (uint)v;
            return true;
        }

        // UTF-8 when the bytes are UTF-8, else ISO-8859-1, which any byte is.
        public static string Text(byte[] b, int offset, int count)
        {
            try { return strictUtf8.GetString(b, offset, count); }
            catch (DecoderFallbackException) { return latin1.GetString(b, offset, count); }
        }

        public static byte[] Bytes(string s) { return Encoding.UTF8.GetBytes(s); }

        // The value of "Name: value" in a header block, at most cap characters, or null when absent.
        // The first line is the request line, never a header.
        public static string HeaderValue(string h, string name, int cap)
        {
            string[] lines = h.Split('\n');
            for (int i = 1; i < lines.Length; i++) {
                string line = lines[i].TrimEnd('\r');
                int colon = line.IndexOf(':');
                if (colon <= 0 || !string.Equals(line.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase))
                    continue;
                string v = line.Substring(colon + 1).Trim();
                return v.Length > cap ? v.Substring(0, cap) : v;
            }
            return null;
        }

        // The offset just past the blank line ending the headers ("\n\n" or "\r\n\r\n"), or 0 while
        // it has not arrived. scan keeps the place, so each call only looks at the new bytes.
        public static int HeaderEnd(byte[] b, int length, ref int scan)
        {
            for (; scan < length; scan++) {
                if (b[scan] != '\n') continue;
                int before = scan - 1;
                if (before >= 0 && b[before] == '\r') before--;
                if (before >= 0 && b[before] == '\n') return ++scan;
            }
            return 0;
        }

        // A name from another machine made into a plain Windows file name: no folders, none of
        // the characters Windows refuses, no device name, no trailing dot or space.
        public static string WindowsName(string name)
        {
            int cut = name.LastIndexOfAny(new[] { '/', '\\', ':' });
            if (cut >= 0) name = name.Substring(cut + 1);
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name) sb.Append(c < 32 || "<>\"|?*".IndexOf(c) >= 0 ? '_' : c);
            string s = sb.ToString().Trim().TrimEnd('.', ' ');
            if (s.Length == 0) return "_";
            int dot = s.IndexOf('.');
            string stem = (dot >= 0 ? s.Substring(0, dot) : s).ToUpperInvariant();
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" ||
                (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem[3] >= '1' && stem[3] <= '9'))
                s = "_" + s;
            return s;
        }

        public static string Mark(string name)
        {
            StringBuilder sb = new StringBuilder(name.Length + 2).Append(MarkOpen);
            foreach (char c in name) sb.Append(char.IsControl(c) ? '?' : c);
            return sb.Append(MarkClose).ToString();
        }

        // The text without marks, each marked name cut to max characters.
        public static string Unmark(string text, int max)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            int at = 0;
            while (at < text.Length) {
                int open = text.IndexOf(MarkOpen, at);
                if (open < 0) { sb.Append(text, at, text.Length - at); break; }
                sb.Append(text, at, open - at);
                int close = text.IndexOf(MarkClose, open + 1);
                if (close < 0) close = text.Length;
                sb.Append(Shorten(text.Substring(open + 1, close - open - 1), max));
                at = close + 1;
            }
            return sb.ToString();
        }

        // Keeps the start and the end, so the extension still shows.
        static string Shorten(string name, int max)
        {
            if (name.Length <= max) return name;
            if (max < 4) return name.Substring(0, Math.Max(0, max));
            int tail = (max - 1) / 3;
            return name.Substring(0, max - 1 - tail) + "\u2026" + name.Substring(name.Length - tail);
        }

        // The longest unmarked form of the text that fits, its marked names shortened first.
        public static string FitMarked(string text, Func<string, bool> fits)
        {
            string whole = Unmark(text, int.MaxValue);
            if (fits(whole)) return whole;
            for (int max = whole.Length; max > 4; max--) {
                string s = Unmark(text, max);
                if (fits(s)) return s;
            }
            return Unmark(text, 4);
        }

        // An Amiga icon follows its file: "x.info" after "x" was kept as "x.1" becomes "x.1.info".
        public static string IconRename(string fileName, string lastOffered, string lastFileName)
        {
            if (string.IsNullOrEmpty(lastOffered) || string.IsNullOrEmpty(lastFileName) || lastFileName == lastOffered)
                return null;
            return string.Equals(fileName, lastOffered + ".info", StringComparison.OrdinalIgnoreCase)
                ? lastFileName + ".info" : null;
        }

        // The Date header is an Amiga DateStamp in local time: days since 1 January 1978, the
        // minute of that day and the fiftieth of a second within the minute.
        static readonly DateTime epoch = new DateTime(1978, 1, 1);

        public static string DateStamp(DateTime local)
        {
            TimeSpan t = local - epoch;
            if (t.Ticks < 0) t = TimeSpan.Zero;
            return t.Days + " " + (t.Hours * 60 + t.Minutes) + " " + (t.Seconds * 50 + t.Milliseconds / 20);
        }

        public static bool ParseDate(string s, out uint days, out uint minute, out uint tick)
        {
            days = minute = tick = 0;
            if (s == null) return false;
            string[] f = s.Split(' ');
            return f.Length == 3 && ParseUlong(f[0], out days) && days < 2900000 && ParseUlong(f[1], out minute) &&
                   minute < 1440 && ParseUlong(f[2], out tick) && tick < 3000;
        }

        public static DateTime FromDateStamp(uint days, uint minute, uint tick)
        {
            return epoch.AddDays(days).AddMinutes(minute).AddMilliseconds(tick * 20.0);
        }

        public static string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes + (bytes == 1 ? " byte" : " bytes");
            string[] units = { "KB", "MB", "GB" };
            double v = bytes;
            int u = -1;
            do { v /= 1024; u++; } while (v >= 1024 && u < units.Length - 1);
            return v.ToString(v < 10 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture) + " " + units[u];
        }

        // At most max characters, the extension kept.
        public static string FitName(string name, int max)
        {
            if (name.Length <= max) return name;
            int dot = name.LastIndexOf('.');
            string ext = dot > 0 && name.Length - dot < max ? name.Substring(dot) : "";
            return name.Substring(0, max - ext.Length) + ext;
        }

        public static uint Percent(long done, long size)
        {
            return size <= 0 ? 100 : (uint)Math.Min(100, done * 100 / size);
        }

        // The tile picture of a kind of machine; its look shows through LookPage.
        public static string PictureOf(int kind, int look)
        {
            return kind >= 0 && kind < pictures.Length ? pictures[kind] : "blank";
        }

        // The picture page: an offering machine blinks slowly, a receiving one fast, the rest show
        // the page they are given.
        public static int LookPage(int look, int page, long millis)
        {
            if ((look & 2) != 0) return page ^ (int)(millis / 500 & 1);
            if ((look & 4) != 0) return page ^ (int)(millis / 200 & 1);
            return page;
        }
    }
}
