using System;
using System.Windows.Forms;

namespace ElvoTec {

	internal static class Program {
		[STAThread]
		private static int Main(string[] args) {
			bool quiet = Common.ParseArgs(args).ContainsKey("quiet");
			try {
				Options o = Options.Parse(args);
				// Uninstall.exe from the uninstall entry, and an update, find an install made with /dir=.
				string registered = o.DirGiven ? "" : Engine.RegisteredDir();
				if (registered != "") o.Dir = Common.NormalizeDir(registered);
				if (!quiet) Application.EnableVisualStyles();
				if (o.Uninstall) {
					if (Engine.StageUninstall(o, args)) return 0;
					try {
						if (!quiet) {
							using (UninstallForm ask = new UninstallForm()) {
								if (ask.ShowDialog() != DialogResult.OK) return 0;
								o.RemoveData |= ask.RemoveData;
							}
						}
						Engine.Uninstall(o);
					} finally { if (o.Staged) Engine.DeleteSelfLater(); }
				} else if (quiet) {
					Engine.Install(o, delegate { });
					if (!o.NoLaunch) Engine.Launch(o.Dir);
				} else {
					Application.Run(new SetupForm(o));
				}
				return 0;
			} catch (Exception e) {
				Engine.Log("setup failed: " + e);
				if (!quiet) MessageBox.Show(e.Message, "ElvoTec", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}
		}
	}
}
