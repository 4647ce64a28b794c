using System.Windows.Forms;

namespace GalvoTor;

// What the .NET 6+ Windows build generates for Program.MainCore; net48 has no such generator.
static class ApplicationConfiguration {
	public static void Initialize() {
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
	}
}
