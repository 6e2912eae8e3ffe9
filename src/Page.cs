namespace ShareKIT
{
    // The page a browser gets at "/": fragments, each shown when the bits it needs are present
    // (Receiver.PageBytes). Bits 0-10 are Receiver's pageFiles, 11 any Amiga-family file, 21 the
    // page itself; a fragment with bit 15 is left out when bits 0-3 are all there.
    static class Page
    {
        const int Self = 1 << 21, Amiga = 1 << 11, NotAll = 1 << 15;

        public static readonly string[] Text = {
            "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>ShareKIT</title></head>\n" +
            "<body><h1>ShareKIT</h1>\n<p>Download ShareKIT for your computer:</p>\n<ul>\n",
            "<li><a href=\"/Windows/ShareKIT.exe\">Windows</a></li>\n",
            "<li><a href=\"/Linux-x86_64/sharekit\">Linux (x86_64)</a></li>\n",
            "<li><a href=\"/Linux-arm64/sharekit\">Linux (arm64)</a></li>\n",
            "<li><a href=\"/macOS/ShareKIT-macOS.zip\">macOS</a></li>\n",
            "<li><a href=\"/AmigaOS3/ShareKIT\">AmigaOS 3</a></li>\n",
            "<li><a href=\"/AmigaOS4/ShareKIT\">AmigaOS 4</a></li>\n",
            "<li><a href=\"/MorphOS/ShareKIT\">MorphOS</a></li>\n",
            "<li><a href=\"/AROS-x86_64/ShareKIT\">AROS (x86_64)</a></li>\n",
            "<li><a href=\"/AROS-i386/ShareKIT\">AROS (i386)</a></li>\n",
            "<li><a href=\"/Icon/ShareKIT.info\">The icon (ShareKIT.info)</a></li>\n",
            "<li><a href=\"/MUI/mui38usr.run\">MUI 3.8</a></li>\n",
            "<li><a href=\"/ShareKIT.zip\">Everything in one archive (ShareKIT.zip)</a></li>\n",
            "</ul>\n",
            "<p>Not here for your computer? Get ShareKIT at " + Texts.Web + ".</p>\n",
            "</body></html>\n"
        };

        public static readonly int[] Needs = {
            Self, Self | 1 << 0, Self | 1 << 1, Self | 1 << 2, Self | 1 << 3, Self | 1 << 4,
            Self | 1 << 5, Self | 1 << 6, Self | 1 << 7, Self | 1 << 8, Self | 1 << 9,
            Self | 1 << 10, Self | Amiga, Self, Self | NotAll, Self
        };
    }
}
