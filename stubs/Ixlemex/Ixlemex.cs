// Stand-in for Ixlemex 3.3.12, which is not part of this project: the program that
// ElvoTec carries as its payload. It only opens one window on the right edge of the screen.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ixlemex {
	internal static class Program {
		[STAThread]
		private static void Main() {
			Form window = new Form();
			window.Text = "Ixlemex";
			window.StartPosition = FormStartPosition.Manual;
			Rectangle screen = Screen.PrimaryScreen.WorkingArea;
			window.Bounds = new Rectangle(screen.Right - 320, screen.Top, 320, screen.Height);
			Application.Run(window);
		}
	}
}
