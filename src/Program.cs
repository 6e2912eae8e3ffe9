using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ShareKIT
{
	/// <summary>
	/// Runs once per logon session: it takes the session mutex, starts the engine and keeps the
	/// mutex until the window's message loop returns.
	/// </summary>
	internal static class Program
	{
		internal const string Version = "1.0";
		internal const string Date = "27.10.2026";

		// ShareKIT scales its pixels itself, so Windows must not
		// scale the window on its own.
		[DllImport("user32.dll")]
		private static extern bool SetProcessDPIAware();

		/// <summary>
		/// Returns null rather than throwing when the embedded icon is missing, so callers must
		/// allow for a window without an icon.
		/// </summary>
		internal static Icon AppIcon() {
			// The resource name must match the manifest name exactly, case included, or the stream
			// comes back null.
			using (Stream s = typeof(Program).Assembly.GetManifestResourceStream("ShareKIT.ico")) {
				// The stream is disposed on leaving the using block, so the icon must be built
				// from it before then.
				return s != null ? new Icon(s) : null;
			}
		}

		// [STAThread] so the save dialog opens in sane COM.
		[STAThread]
		private static int Main()
		{
			// Every ShareKIT in a session would share one port, so
			// a second one is bound to do nothing but fight over
			// it. Local\ limits this to the current logon session,
			// so several users on the same machine each get one.
			bool owner;
			// With initiallyOwned set to true, owner comes back true only for the first instance;
			// a second instance gets the same mutex without owning it.
			using (Mutex once = new Mutex(true, "Local\\ShareKIT", out owner)) {
				if (!owner) {
					MessageBox.Show(Texts.AlreadyRunning, "ShareKIT", MessageBoxButtons.OK, MessageBoxIcon.Information);
					// A distinct non-zero exit code tells a launcher that another copy was already
					// running, which is not the same as a failed start.
					return 5;
				}
				try {
					// Must run before any window is created, or windows made earlier keep the
					// scaled behaviour.
					SetProcessDPIAware();
				} catch (Exception) {
					// No such entry point on older Windows: it goes
					// on without it.
				}
				// Both calls must come before the first form is created, as Windows Forms
				// requires.
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);

				Engine engine = new Engine(new Store(null));
				// Start returns a message for the user on failure and null on success.
				string trouble = engine.Start();
				if (trouble != null) {
					// No point in starting without a port: nobody
					// could ever send files here.
					MessageBox.Show(trouble, "ShareKIT", MessageBoxButtons.OK, MessageBoxIcon.Error);
					// A different code from the one for a second instance, so the two failures can
					// be told apart.
					return 20;
				}
				Application.Run(new MainForm(engine));
				// Holds the mutex until the message loop ends.
				GC.KeepAlive(once);
			}
			// Zero is returned only after a normal end of the message loop.
			return 0;
		}
	}
}
