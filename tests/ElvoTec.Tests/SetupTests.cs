using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share the uninstall entry in HKCU, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElvoTec.Tests {

	public class SetupTests : IDisposable {
		private const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Ixlemex";
		private readonly string root = Path.Combine(Path.GetTempPath(), "ElvoTec.Tests-" + Guid.NewGuid().ToString("N"));
		private string Dir { get { return Common.NormalizeDir(Path.Combine(root, "prog")); } }
		private string Data { get { return Path.Combine(root, "data"); } }
		private string Cache { get { return Path.Combine(root, "cache"); } }

		private string[] Args(params string[] more) {
			return new[] { "/dir=" + Dir, "/datadir=" + Data, "/cachedir=" + Cache, "/nolaunch" }.Concat(more).ToArray();
		}

		private static int Main(params string[] args) {
			return (int)typeof(Engine).Assembly.EntryPoint.Invoke(null, new object[] { args });
		}

		private static RegistryKey Entry() {
			return Registry.CurrentUser.OpenSubKey(UninstallKey);
		}

		private void AssertInstalled() {
			Assert.True(File.Exists(Path.Combine(Dir, "Ixlemex.exe")));
			Assert.Equal(new[] { "Ixlemex.exe", "Ixlemex.exe.config" }, File.ReadAllLines(Path.Combine(Dir, "install-manifest.txt")).OrderBy(l => l));
			Assert.True(File.Exists(Path.Combine(Dir, "Uninstall.exe")));
		}

		public void Dispose() {
			if (Engine.RegisteredDir().StartsWith(root)) Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
			if (Directory.Exists(root)) Directory.Delete(root, true);
		}

		private void InstallWithWindow(bool signIn) {
			using (SetupForm form = new SetupForm(Options.Parse(Args("/noregistry")))) {
				form.Show();
				form.Controls.OfType<CheckBox>().Single().Checked = signIn;
				Button action = form.Controls.OfType<Button>().First();
				action.PerformClick();
				for (DateTime end = DateTime.Now.AddSeconds(30); action.Text != "&Finish" && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
				Assert.Equal("&Finish", action.Text);
			}
		}

		[Fact]
		public void InstallWithTheWindowKeepsTheSignInChoice() {
			InstallWithWindow(false);
			AssertInstalled();
			Assert.Contains("\"startAtSignIn\": false", File.ReadAllText(Path.Combine(Data, "setup.json")));
			InstallWithWindow(true);
			Assert.False(File.Exists(Path.Combine(Data, "setup.json")));
		}

		[Fact]
		public void QuietInstallWritesTheUninstallEntryUnlessNoRegistryAndFailsWithExitCode1() {
			Assert.Equal(0, Main(Args("/quiet", "/noregistry")));
			AssertInstalled();
			Assert.NotEqual(Dir, Engine.RegisteredDir());
			Assert.Equal(0, Main(Args("/quiet")));
			using (RegistryKey key = Entry()) {
				Assert.Equal("3.3.12", key.GetValue("DisplayVersion"));
				Assert.Equal(Dir, key.GetValue("InstallLocation"));
				Assert.Equal("\"" + Path.Combine(Dir, "Uninstall.exe") + "\" /uninstall", key.GetValue("UninstallString"));
			}
			string file = Path.Combine(root, "file");
			File.WriteAllText(file, "");
			Assert.Equal(1, Main("/quiet", "/nolaunch", "/noregistry", "/dir=" + file, "/datadir=" + Data, "/cachedir=" + Cache));
		}

		[Fact]
		public void UpdateDeletesWhatTheOldManifestNamedAndThePayloadLacks() {
			Assert.Equal(0, Main(Args("/quiet", "/noregistry")));
			Directory.CreateDirectory(Path.Combine(Dir, "old"));
			File.WriteAllText(Path.Combine(Dir, "old", "gone.txt"), "");
			File.WriteAllText(Path.Combine(Dir, "mine.txt"), "");
			File.WriteAllLines(Path.Combine(Dir, "install-manifest.txt"), new[] { "old\\gone.txt", "Ixlemex.exe" });
			Assert.Equal(0, Main(Args("/quiet", "/noregistry")));
			Assert.False(Directory.Exists(Path.Combine(Dir, "old")));
			Assert.True(File.Exists(Path.Combine(Dir, "mine.txt")));
			AssertInstalled();
		}

		[Fact]
		public void QuietUninstallRemovesTheInstallAndTheDataOnlyWhenAsked() {
			Assert.Equal(0, Main(Args("/quiet")));
			Directory.CreateDirectory(Path.Combine(Dir, "Ridge", "data"));
			File.WriteAllText(Path.Combine(Dir, "Ridge", "data", "level.bin"), "");
			Directory.CreateDirectory(Data);
			Directory.CreateDirectory(Cache);
			Assert.Equal(0, Main(Args("/uninstall", "/quiet")));
			Assert.False(Directory.Exists(Dir));
			Assert.Null(Entry());
			Assert.True(Directory.Exists(Data) && Directory.Exists(Cache));
			Assert.Equal(0, Main(Args("/uninstall", "/quiet", "/removedata")));
			Assert.False(Directory.Exists(Data) || Directory.Exists(Cache));
		}

		[Fact]
		public void UninstallExeHandsOverToItsCopyInTemp() {
			Assert.Equal(0, Main(Args("/quiet", "/noregistry")));
			string args = String.Join(" ", Args("/uninstall", "/quiet", "/noregistry").Select(a => "\"" + a + "\""));
			ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Dir, "Uninstall.exe"), args);
			start.UseShellExecute = false;
			using (Process uninstall = Process.Start(start)) {
				Assert.True(uninstall.WaitForExit(30000));
				Assert.Equal(0, uninstall.ExitCode);
			}
			for (DateTime end = DateTime.Now.AddSeconds(30); Directory.Exists(Dir) && DateTime.Now < end; ) Thread.Sleep(100);
			Assert.False(Directory.Exists(Dir));
		}

		[Fact]
		public void UnsafeNamesAreRefused() {
			Assert.Null(Common.SafeTarget(Dir, "..\\outside.txt"));
			Assert.Null(Common.SafeTarget(Dir, "sub/../../outside.txt"));
			Assert.Null(Common.SafeTarget(Dir, Path.Combine(root, "outside.txt")));
			Assert.Equal(Path.Combine(Dir, "sub", "a.exe"), Common.SafeTarget(Dir, "sub/a.exe"));
			Assert.False(Common.IsUnder(Dir + "2\\a.exe", Dir));
		}

		[Fact]
		public void OnlyThisFoldersProcessesAreClosed() {
			Assert.True(Common.IsInstalledProcess(Path.Combine(Dir, "Ixlemex.exe"), null, Dir));
			Assert.False(Common.IsInstalledProcess(Path.Combine(Dir + "2", "Ixlemex.exe"), null, Dir));
			Assert.True(Common.IsInstalledProcess("C:\\Windows\\powershell.exe", "powershell -File \"" + Path.Combine(Dir, "run.ps1") + "\"", Dir));
			Assert.False(Common.IsInstalledProcess("C:\\Windows\\powershell.exe", "powershell -File \"" + Path.Combine(Dir + "2", "run.ps1") + "\"", Dir));
			Assert.False(Common.IsInstalledProcess("C:\\Windows\\notepad.exe", "notepad " + Path.Combine(Dir, "a.txt"), Dir));
			Assert.False(Common.IsInstalledProcess(null, null, Dir));
		}

		[Fact]
		public void AnEmptyDirFallsBackToTheDefaultFolder() {
			Options o = Options.Parse(new[] { "/dir=", "/datadir=" + Data, "/cachedir=" + Cache });
			Assert.False(o.DirGiven);
			Assert.Equal(Common.NormalizeDir(Options.DefaultDir), o.Dir);
		}

		[Fact]
		public void AnotherFoldersEntryIsNeitherReportedNorRemoved() {
			string other = Common.NormalizeDir(Path.Combine(root, "other"));
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
				key.SetValue("InstallLocation", other);
				key.SetValue("DisplayVersion", "3.3.1");
			}
			Assert.Equal("3.3.1", Engine.InstalledVersion(other));
			Assert.Equal("", Engine.InstalledVersion(Dir));
			Assert.Equal(0, Main(Args("/uninstall", "/quiet")));
			Assert.Equal(other, Engine.RegisteredDir());
		}
	}
}
