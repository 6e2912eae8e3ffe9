using System.Reflection;

namespace ShareKIT
{
    // The Check Network report: what works on this side, then what to do about the first thing
    // that does not.
    static class NetCheck
    {
        // sendError: 0 once an announcement left, -1 when none could be tried, else the socket
        // error. percentAway: of the machines heard since the start, the percent gone (100: none).
        public static string Report(string address, int sendError, int percentAway, bool listening, string url)
        {
            string sending = sendError == 0 ? Texts.NcWorks
                           : sendError < 0 ? Texts.NcNotYet : string.Format(Texts.NcBlocked, sendError);
            string report =
                string.Format(Texts.NcAddress, address.Length > 0 ? address : Texts.NcAddressNone) + "\n" +
                string.Format(Texts.NcSending, sending) + "\n" +
                string.Format(Texts.NcSeen, percentAway < 100 ? Texts.NcYes : Texts.NcSeenNone) + "\n" +
                string.Format(Texts.NcReady, listening ? Texts.NcYes : Texts.NcNo) + "\n\n";
            string tip = string.Format(Texts.TipWindows, Assembly.GetExecutingAssembly().Location);
            if (address.Length == 0) return report + Texts.NcNoAddress;
            if (sendError < 0) return report + Texts.NcNoSocket;
            if (sendError > 0) return report + Texts.NcSendFails + "\n\n" + tip;
            if (!listening) return report + Texts.NcNotListening;
            if (percentAway >= 100)
                return report + Texts.NcNobody + "\n\n" + tip +
                       (url != null ? "\n\n" + string.Format(Texts.NcGetItThere, url) : "");
            return report + Texts.NcFine;
        }
    }
}
