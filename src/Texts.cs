/*
 * Gathers ShareKIT's user-facing strings in one static class as constants, grouped under comments
 * by where they appear: receiving, sending, trust, start, the status line, tiles, offers,
 * settings, the network check, hints, the send prompt and the clipboard. Nothing here has
 * behaviour; a text only takes effect where other code shows it. Many texts hold composite format
 * slots such as {0} for a caller to fill, and \n breaks that split a label or box into lines.
 */
namespace ShareKIT
{
	/// <summary>
	/// Being static with only const members, it can never be instantiated, and each text is a
	/// compile-time constant, so changing one needs a rebuild of the code that uses it.
	/// </summary>
	internal static class Texts
	{
		// Receiving
		internal const string RecvNotOffer = "Rejected a connection that was not an offer";
		/// <summary>
		/// Rejection texts like this one have no slots, so they can be shown as they are, with no
		/// formatting step.
		/// </summary>
		internal const string RecvBadId = "Rejected an offer with a bad id";
		internal const string RecvBadSize = "Rejected an offer with a bad size";
		internal const string RecvNoName = "Rejected an offer without a file name";
		/// <summary>
		/// Unlike its neighbours it is a single lower-case word, not a message, with no slot and no
		/// full stop.
		/// </summary>
		internal const string RecvSomeone = "someone";
		/// <summary>
		/// Two slots; the second follows "in", the same shape RecvCannotSave uses with its one
		/// slot.
		/// </summary>
		internal const string RecvNoSpace = "Not enough space for {0} in {1}";
		/// <summary>
		/// The \n moves the second slot pair onto its own line. If this text goes through
		/// string.Format, a literal brace added here must be doubled, or the call throws a
		/// FormatException.
		/// </summary>
		internal const string RecvOffer = "{0} wants to send\n{1} ({2})";
		internal const string RecvDeclined = "Declined {0} from {1}";
		internal const string RecvCannotSave = "Could not save the file in {0}";
		internal const string RecvReceiving = "Receiving {0} from {1}";
		internal const string RecvWriteFailed = "Disk write failed - the partial file was removed";
		internal const string RecvRenameFailed = "Could not rename the received file - it was removed";
		/// <summary>
		/// RecvReceived and RecvReceivedRun share their last three slots; by its wording the Run
		/// form takes a count in {0}, where the single form takes a name.
		/// </summary>
		internal const string RecvReceived = "Received {0} in {1} ({2}) from {3}";
		internal const string RecvReceivedRun = "Received {0} files in {1} ({2}) from {3}";
		internal const string RecvBroke = "The connection broke - the partial file was removed";
		internal const string RecvTooLong = "Rejected an offer with oversized headers";
		internal const string RecvDidNotWait = "Rejected a sender that did not wait";
		internal const string RecvWithdrawn = "The offer was withdrawn";
		internal const string RecvNoOffer = "A connection sent no offer and was dropped";
		/// <summary>
		/// Two slots, joined by "from", as in RecvDeclined and RecvCancelled.
		/// </summary>
		internal const string RecvNoAnswer = "No answer to {0} from {1}";
		internal const string RecvTimedOut = "The offer timed out";
		internal const string RecvSenderStopped = "The sender stopped - the partial file was removed";
		internal const string RecvCancelled = "Cancelled {0} from {1}";
		internal const string RecvCancelledPartial = "Cancelled - the partial file was removed";
		// Sending
		internal const string SendUnreachable = "{0} could not be reached on TCP port {1}";
		internal const string SendGone = "That machine is no longer nearby";
		internal const string SendCannotOpen = "Could not open {0}";
		/// <summary>
		/// The 4 GB limit exists only as words here; nothing in this class holds it as a number or
		/// checks it.
		/// </summary>
		internal const string SendTooBig = "{0} is too big: files up to 4 GB";
		internal const string SendEmpty = "{0} is empty - not sent";
		internal const string SendNoSocket = "Could not open a network connection";
		internal const string SendConnecting = "Connecting to {0}...";
		internal const string SendWaiting = "Waiting for {0} to accept file";
		internal const string SendSending = "Sending {0} to {1}";
		/// <summary>
		/// SendStayedBusy reports that the retries were given up, while SendBusy below promises
		/// another try.
		/// </summary>
		internal const string SendStayedBusy = "{0} stayed busy - {1} not sent";
		internal const string SendBusy = "{0} is busy - trying again in a moment";
		internal const string SendNoAnswer = "{0} did not answer";
		internal const string SendDeclined = "{0} declined {1}";
		/// <summary>
		/// SendSent and SendSentRun differ like the receive pair: the Run form takes a count in
		/// {0}, where this one takes a name.
		/// </summary>
		internal const string SendSent = "Sent {0} ({1}) to {2}";
		internal const string SendSentRun = "Sent {0} files ({1}) to {2}";
		/// <summary>
		/// Only two slots, so joining three or more parts means applying it more than once.
		/// </summary>
		internal const string SendAnd = "{0} and {1}";
		internal const string SendPeerCancelled = "{0} cancelled the transfer";
		internal const string SendBroke = "The connection to {0} broke";
		internal const string SendOdd = "{0} answered something odd - {1} not sent";
		internal const string SendReadFailed = "The file could not be read - not sent";
		/// <summary>
		/// Three slots: what is being sent, where it goes, and how many more wait behind it.
		/// </summary>
		internal const string SendMoreQueued = "Sending {0} to {1} - {2} more queued";
		internal const string SendCancelledTo = "Cancelled {0} to {1}";
		internal const string SendCancelledFile = "Cancelled {0}";
		internal const string SendCancelled = "Sending cancelled";
		internal const string SendStopped = "{0} stopped taking data - {1} not sent";
		/// <summary>
		/// The Reason texts are lower-case phrases with no slots and no full stop, unlike the
		/// messages above, so they read as fragments inside a longer sentence.
		/// </summary>
		internal const string ReasonNoSpace = "not enough space";
		internal const string ReasonCannotSave = "cannot save file";
		internal const string ReasonWriteFailed = "disk write failed";
		internal const string ReasonClosed = "ShareKIT was closed";
		internal const string ReasonCannotRename = "cannot rename file";
		internal const string ReasonTimeout = "timed out";
		// Trust
		internal const string TrustFull = "Too many trusted machines - this one is not remembered";
		// Start
		internal const string AlreadyRunning = "ShareKIT is already running.";
		// Status line
		internal const string Idle = "Drop files on a machine to send them";
		internal const string NoAddress = "No address yet - others may not see this one";
		internal const string Alone = "No other machine(s) found yet";
		internal const string PortInTransfer = "Finish the transfer first - the port was not changed";
		internal const string PortFailed = "That port could not be opened - the old one stays";
		/// <summary>
		/// The range and the one excluded port are only words here; nothing in this class checks a
		/// port against them.
		/// </summary>
		internal const string PortRange = "The port must be 1 to 65535, but not 8485";
		internal const string PrefsNotSaved = "The settings could not be saved";
		internal const string QuitAgain = "A transfer is running - Quit again to abort it";
		internal const string DropOnMachine = "Drop the file on a Nearby machine to send it there";
		internal const string Queued = "Queued until the incoming file is done";
		/// <summary>
		/// The 64-file cap is stated only in this text; no constant in this class holds it as a
		/// number.
		/// </summary>
		internal const string TooManyFiles = "Only 64 files at a time - the rest were not queued";
		internal const string OnlyFiles = "Only files can be sent - not drawers or disks";
		// Tiles
		internal const string CaptionMe = "This Machine";
		internal const string CaptionPeer = "Nearby";
		internal const string Properties = "Properties";
		internal const string HideProperties = "Hide Properties";
		internal const string SendFile = "Send file(s)";
		internal const string ChooseFiles = "Choose the files to send";
		internal const string Trusted = "trusted";
		internal const string NoTileAddress = "no address";
		/// <summary>
		/// Written in capitals, unlike the other tile texts.
		/// </summary>
		internal const string CancelHint = "DOUBLE-CLICK TO CANCEL";
		/// <summary>
		/// Two \n breaks lay it out on three short lines.
		/// </summary>
		internal const string InviteRun = "Run ShareKIT on\nanother computer -\nit appears here.";
		/// <summary>
		/// The middle line is an http address template: {0} and {1} joined by a colon, so {1} takes
		/// a port. ShareFormat below uses the same template.
		/// </summary>
		internal const string InviteFormat = "Run ShareKIT there, or open\nhttp://{0}:{1}\nin its web browser.";
		internal const string ShareFormat = "Another computer without ShareKIT? Open\nhttp://{0}:{1} in its web browser.";
		// Offers
		internal const string Accept = "Accept";
		internal const string Always = "Always";
		internal const string Decline = "Decline";
		// Details
		internal const string LabelName = "My name:";
		internal const string LabelMachine = "Machine:";
		internal const string LabelPort = "Port:";
		internal const string LabelReceive = "Receive to:";
		// Receive
		internal const string ReceiveTitle = "Where received files go";
		// Menu
		internal const string TransferHistory = "Transfer History";
		internal const string MenuAbout = "About ShareKIT...";
		// About
		internal const string AboutTitle = "About ShareKIT";
		/// <summary>
		/// Built with + from literal pieces only, so the compiler joins them into one string and it
		/// can still be a const.
		/// </summary>
		internal const string AboutText =
			"FREE TO USE. POSTCARD WELCOME!\n" +
			"Really! I'm that retro :)\n\n" +
			"If ShareKIT saves your day,\n" +
			"make mine with a postcard.\n" +
			"Thank you.";
		internal const string AboutButton = "Awesome!";
		internal const string Web = "download.example";
		// Banner
		internal const string OfferHead = "INCOMING FILE - {0}:";
		// Network
		internal const string CheckNetwork = "Check Network";
		internal const string HideNetwork = "Hide Network";
		/// <summary>
		/// These network lines each end in one slot, and the upper-case words below, such as
		/// NcWorks and NcNotYet, read as values for it.
		/// </summary>
		internal const string NcAddress = "This machine's address: {0}";
		internal const string NcAddressNone = "NONE";
		internal const string NcSending = "Sending to the network: {0}";
		internal const string NcWorks = "WORKS";
		internal const string NcNotYet = "NOT POSSIBLE YET";
		/// <summary>
		/// Unlike the other upper-case status words, it is itself a format string, with a slot for
		/// an error number.
		/// </summary>
		internal const string NcBlocked = "BLOCKED (error {0})";
		internal const string NcSeen = "Nearby machines seen recently: {0}";
		internal const string NcSeenNone = "NONE";
		internal const string NcReady = "Ready to receive files: {0}";
		internal const string NcYes = "YES";
		internal const string NcNo = "NO - restart ShareKIT";
		/// <summary>
		/// Explanations like this are split with \n into short lines and joined with + so that each
		/// stays a const.
		/// </summary>
		internal const string NcNoAddress =
			"This machine has no network address, so nobody can\n" +
			"see it. Check the cable or Wi-Fi, and the TCP/IP stack\n" +
			"with its default gateway (your router).";
		internal const string NcNoSocket =
			"ShareKIT cannot send to the network yet, so nobody can\n" +
			"hear it. It keeps trying; check the connection.";
		internal const string NcSendFails =
			"Sending fails, so nobody can hear ShareKIT.\n" +
			"Something on this computer blocks it.";
		internal const string NcNotListening =
			"Files cannot arrive: the port for incoming files could\n" +
			"not be opened. Quit ShareKIT and start it again.";
		internal const string NcNobody =
			"No machine has answered. Most likely something on\n" +
			"this computer blocks what they send - see the tip.\n" +
			"Or ShareKIT is not running on the other computer yet.\n" +
			"Or the other one is on another network or a VPN.";
		internal const string NcGetItThere = "To get it there, open {0}\nin its web browser.";
		internal const string NcFine = "Everything works on this side.";
		/// <summary>
		/// {0} sits alone on the last line, after "Browse to", so whatever fills it gets a line of
		/// its own; the "&gt;" marks separate menu steps and are not format syntax.
		/// </summary>
		internal const string TipWindows =
			"Tip for Windows: Windows Security > Firewall &\n" +
			"network protection > Allow an app through firewall >\n" +
			"Change settings > tick ShareKIT for Private and Public.\n" +
			"Not listed, or listed for another folder? Allow another\n" +
			"app > Browse to\n" +
			"{0}";
		// Hints
		internal const string HelpDetails = "Shows or hides the settings of this machine";
		internal const string HelpSend = "Choose files to send to this machine - or drop them on it";
		internal const string HelpTrusted = "Files from this machine are accepted without asking";
		internal const string HelpReceive = "Received files are saved in this drawer";
		internal const string HelpName = "The name other machines see - press Enter to apply";
		internal const string HelpPort = "The port for incoming files - press Enter to apply";
		/// <summary>
		/// Help texts have no slots, so they can be shown as they are.
		/// </summary>
		internal const string HelpAccept = "Saves the file and the rest of this drop in Receive to";
		internal const string HelpAlways = "Accepts this file and all later ones from that machine";
		internal const string HelpDecline = "Refuses the file and the rest of this drop";
		internal const string HelpGauge = "Double-click to cancel the transfer";
		internal const string HelpFace = "Click to select it, to send to several machines at once";
		internal const string HelpCheck = "Checks whether this machine can be seen and reached";
		internal const string HelpCheckHide = "Hides the report below";
		internal const string OpenDrawer = "Open drawer";
		internal const string HelpOpenDrawer = "Opens the drawer the received file was saved in";
		// The send prompt
		internal const string AskOne = "Send to the selected machine too?";
		internal const string AskMany = "Send to the {0} selected machines too?";
		/// <summary>
		/// The three answers to the send prompt, from widest to none.
		/// </summary>
		internal const string AskAll = "All";
		internal const string AskOnly = "Only this one";
		internal const string AskCancel = "Cancel";
		// The send panel's destination folder
		internal const string LabelTo = "Send to:";
		internal const string HelpTo = "Where the files go on that machine";
		/// <summary>
		/// Same as RecvOffer, plus a fourth slot after "to" for the destination.
		/// </summary>
		internal const string RecvOfferTo = "{0} wants to send\n{1} ({2}) to {3}";
		// Clipboard
		internal const string SendClipboard = "Send Clipboard";
		internal const string HelpSendClipboard = "Sends the text in the clipboard to that machine";
		/// <summary>
		/// Two slots: the sender in {0}, and a bracketed value in {1} like the sizes in other
		/// texts.
		/// </summary>
		internal const string RecvClip = "Clipboard text from {0} ({1})";
		internal const string ClipEmpty = "The clipboard holds no text";
		/// <summary>
		/// The 64 kB limit is stated only in words; no constant in this class holds it.
		/// </summary>
		internal const string ClipTooLong = "The clipboard text is too long - 64kB at most";
		internal const string ClipFailed = "The clipboard could not be used";
	}
}
