/*
 * Starts a Windows Forms app whose session controller talks to a policy daemon over TCP or a Unix
 * socket, chosen by environment variables. Any unhandled fault, whether on the UI thread, in the
 * app domain or in an unobserved task, ends in one message box.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalvoTor.Core;

namespace GalvoTor;

static class Program {
	static bool _faultShown;

	static void ShowFault() {
		// Never let a fault path throw out of itself.
		try {
			if (_faultShown) return;
			// The flag is set before the dialog opens, so a fault raised while it is showing adds
			// no second box.
			_faultShown = true;
			MessageBox.Show(Messages.UnexpectedFault,
				"CymeVik", MessageBoxButtons.OK, MessageBoxIcon.Information);
		} catch {}
	}

	[STAThread]
	static void Main() {
		// UI-thread exceptions go to ThreadException instead of ending the process.
		Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
		Application.ThreadException += (_, _) => ShowFault();
		AppDomain.CurrentDomain.UnhandledException += (_, _) => ShowFault();
		TaskScheduler.UnobservedTaskException += (_, args) => {
			args.SetObserved();
			ShowFault();
		};
		try {
			MainCore();
		} catch {
			ShowFault();
		}
	}

	static void MainCore() {
		ApplicationConfiguration.Initialize();
		IPolicydTransport transport;
		var tcp = Environment.GetEnvironmentVariable("MELRADOR_POLICY_TCP");
		if (!string.IsNullOrEmpty(tcp)) {
			// Expects "host:port", e.g. "localhost:9000" gives host "localhost" and port 9000.
			var parts = tcp.Split(':');
			transport = new TcpTransport(parts[0], int.Parse(parts[1]));
		} else {
			transport = new UdsTransport(Environment.GetEnvironmentVariable("MELRADOR_POLICY_SOCKET")
				?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
					"PelraNor", "Melrador", "policyd.sock"));
		}
		var deviceKey = Environment.GetEnvironmentVariable("MELRADOR_DEVICE_KEY");
		// Only the exact value "1" counts as true.
		var keyInHardware = Environment.GetEnvironmentVariable("MELRADOR_DEVICE_KEY_HARDWARE") == "1";
		Application.Run(new MainForm(new SessionController(new PolicydClient(transport), deviceKey, keyInHardware)));
	}
}
