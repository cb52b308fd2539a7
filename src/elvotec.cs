/*
 * A per-user installer and uninstaller in one executable. Options turns the command line into
 * switches and folders, and Engine does the work. An install closes running copies, unpacks the
 * embedded payload.zip into the program folder, and records each file in install-manifest.txt. It
 * also writes shortcuts and an uninstall entry under HKEY_CURRENT_USER. An uninstall uses that
 * manifest, the shortcuts and the same registry key to undo the install, first moving to a copy in
 * %TEMP% when it runs from inside the folder. SetupForm runs Engine.Install on a BackgroundWorker
 * and shows progress, and UninstallForm asks for confirmation and whether to remove the user's
 * data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ElvoTec {

	// The options the downloaded file is started with.
	internal class Options {
		/// <summary>
		/// Each switch is true only when its key is present on the command line; its value is
		/// ignored.
		/// </summary>
		public bool Quiet, Uninstall, Staged, NoShortcuts, NoRegistry, NoLaunch, RemoveData;
		public string Dir, DataDir, CacheDir;
		/// <summary>
		/// DirGiven is true only for a non-empty dir value. StartAtSignIn is never set by Parse, so
		/// it stays true unless SetupForm copies its checkbox into it.
		/// </summary>
		public bool DirGiven, StartAtSignIn = true;

		/// <summary>
		/// The default program folder, under the local (non-roaming) application data folder.
		/// </summary>
		public static string DefaultDir {
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\Ixlemex"); }
		}

		public static Options Parse(string[] args) {
			Dictionary<string, string> a = Common.ParseArgs(args);
			Options o = new Options();
			o.Quiet = a.ContainsKey("quiet");
			o.Uninstall = a.ContainsKey("uninstall");
			o.Staged = a.ContainsKey("staged");
			o.NoShortcuts = a.ContainsKey("noshortcuts");
			o.NoRegistry = a.ContainsKey("noregistry");
			o.NoLaunch = a.ContainsKey("nolaunch");
			o.RemoveData = a.ContainsKey("removedata");
			// An empty dir value counts as not given and falls back to DefaultDir.
			o.DirGiven = a.ContainsKey("dir") && a["dir"] != "";
			// Only Dir goes through Common.NormalizeDir; later comparisons against the registry
			// and the default folder use this form.
			o.Dir = Common.NormalizeDir(o.DirGiven ? a["dir"] : DefaultDir);
			// DataDir defaults to the roaming application data folder and CacheDir to the local
			// one. Neither is normalized, and an empty value falls back to the default.
			o.DataDir = a.ContainsKey("datadir") && a["datadir"] != "" ? a["datadir"] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixlemex");
			o.CacheDir = a.ContainsKey("cachedir") && a["cachedir"] != "" ? a["cachedir"] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixlemex");
			return o;
		}
	}

	internal static class Engine {
		private const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Ixlemex";
		public static string SelfPath { get { return Assembly.GetExecutingAssembly().Location; } }

		// %TEMP%: outside the program folder, so it survives an uninstall.
		public static void Log(string line) {
			try {
				// Every failure to write is swallowed, so logging can never break an install or an
				// uninstall.
				File.AppendAllText(Path.Combine(Path.GetTempPath(), "ElvoTec.log"),
					DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine, Encoding.UTF8);
			} catch { }
		}

		// Every Ixlemex that runs from the program folder is ours, in this
		// account and in any other. A running process locks its file.
		public static int CloseRunning(string dir) {
			// The current process is skipped, so setup running from the program folder as
			// Uninstall.exe does not kill itself.
			int mine = Process.GetCurrentProcess().Id;
			int closed = 0;
			try {
				// WMI lists processes of every account with their path and command line.
				// Common.IsInstalledProcess decides from those whether each one belongs to dir.
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
					"SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process WHERE Name = 'powershell.exe' OR Name = 'Ixlemex.exe'")) {
					using (ManagementObjectCollection processes = searcher.Get()) {
						foreach (ManagementObject p in processes) {
							int id = Convert.ToInt32(p["ProcessId"]);
							if (id == mine) continue;
							if (!Common.IsInstalledProcess(p["ExecutablePath"] as string, p["CommandLine"] as string, dir)) continue;
							try {
								using (Process old = Process.GetProcessById(id)) {
									// Kill is followed by a wait of up to 10 seconds so the file
									// lock is gone before files are replaced. A process that
									// cannot be killed is only logged.
									old.Kill();
									old.WaitForExit(10000);
								}
								closed++;
								Log("closed the running Ixlemex (process " + id + ")");
							} catch (Exception e) {
								Log("process " + id + " was not closed: " + e.Message);
							}
						}
					}
				}
			} catch (Exception e) { Log("the running processes could not be listed: " + e.Message); }
			return closed;
		}

		// A file a virus scanner is still reading returns "in use".
		private static void Retry(Action work) {
			// i counts failures. The 25th IOException or UnauthorizedAccessException is rethrown,
			// so there are up to 25 tries with 24 pauses of 250 ms, about 6 seconds in all. Any
			// other exception passes through at once.
			for (int i = 0;;) {
				try { work(); return; }
				catch (IOException) { if (i++ >= 24) throw; }
				catch (UnauthorizedAccessException) { if (i++ >= 24) throw; }
				Thread.Sleep(250);
			}
		}

		private static void DeleteFile(string path) {
			if (!File.Exists(path)) return;
			// The attributes are cleared first because File.Delete fails on a read-only file.
			Retry(delegate { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); });
		}

		/// <summary>
		/// Depth-first, so nested empty folders empty their parent before it is checked. With self
		/// false, the top folder itself is kept. A folder that cannot be deleted is silently left.
		/// </summary>
		private static void RemoveEmptyDirs(string dir, bool self) {
			if (!Directory.Exists(dir)) return;
			foreach (string d in Directory.GetDirectories(dir)) RemoveEmptyDirs(d, true);
			if (self && Directory.GetFileSystemEntries(dir).Length == 0) {
				try { Directory.Delete(dir); } catch { }
			}
		}

		/// <summary>
		/// Returns an empty list when there is no manifest, as on a first install, so nothing is
		/// deleted. Entries are trimmed and blank lines dropped.
		/// </summary>
		private static List<string> ReadManifest(string dir) {
			List<string> files = new List<string>();
			string manifest = Path.Combine(dir, "install-manifest.txt");
			if (!File.Exists(manifest)) return files;
			foreach (string line in File.ReadAllLines(manifest, Encoding.UTF8)) {
				if (line.Trim() != "") files.Add(line.Trim());
			}
			return files;
		}

		private static Stream OpenPayload() {
			Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
			if (stream == null) throw new InvalidOperationException("This copy of the setup carries no program files.");
			return stream;
		}

		/// <summary>
		/// Runs on the BackgroundWorker thread. progress receives 0, then 5 to 95 while copying,
		/// then 97 and 100. An exception ends the install and reaches SetupForm as the worker's
		/// error.
		/// </summary>
		public static void Install(Options o, Action<int, string> progress) {
			string dir = o.Dir;
			Log("install 3.3.12 -> " + dir + (o.Quiet ? " (quiet)" : ""));
			progress(0, "Closing Ixlemex…");
			CloseRunning(dir);
			Directory.CreateDirectory(dir);

			// The previous manifest must be read before this install overwrites it.
			List<string> previous = ReadManifest(dir);
			List<string> installed = new List<string>();
			long bytes = 0;
			using (Stream payload = OpenPayload())
			using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read)) {
				// Zip entries use '/', and manifest entries use '\\'. Both are compared in
				// backslash form, ignoring case, and entries ending in '/' are folders.
				HashSet<string> wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach (ZipArchiveEntry e in archive.Entries) {
					if (!e.FullName.EndsWith("/")) wanted.Add(e.FullName.Replace('/', '\\'));
				}
				// Files the previous version carried can no longer remain.
				foreach (string rel in previous) {
					// A null from Common.SafeTarget skips a stale entry here, but for a payload
					// entry it aborts the whole install.
					if (wanted.Contains(rel)) continue;
					string old = Common.SafeTarget(dir, rel);
					if (old != null) DeleteFile(old);
				}
				// Math.Max keeps an empty payload from dividing by zero.
				int done = 0, total = Math.Max(1, wanted.Count);
				foreach (ZipArchiveEntry entry in archive.Entries) {
					if (entry.FullName.EndsWith("/")) continue;
					string target = Common.SafeTarget(dir, entry.FullName);
					if (target == null) throw new InvalidDataException("The setup holds a file with an unsafe name: " + entry.FullName);
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					// FileMode.Create truncates an existing file. The whole open-and-copy is
					// retried if the file is still locked.
					Retry(delegate {
						using (Stream from = entry.Open())
						using (FileStream to = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None)) from.CopyTo(to);
					});
					try { File.SetLastWriteTime(target, entry.LastWriteTime.DateTime); } catch { }
					bytes += entry.Length;
					installed.Add(entry.FullName.Replace('/', '\\'));
					// Progress is reported every fourth file and on the last one. For example,
					// with total 40 and done 20 it is 5 + 90·20/40 = 50.
					if (++done % 4 == 0 || done == total) progress(5 + (int)(90L * done / total), "Copying files…");
				}
			}
			// Runs after stale files were deleted, so folders they leave empty disappear while the
			// program folder stays.
			RemoveEmptyDirs(dir, false);
			// The new manifest lists exactly the files just written. It is the list the next
			// install and the uninstall work from.
			File.WriteAllLines(Path.Combine(dir, "install-manifest.txt"), installed.ToArray(), new UTF8Encoding(false));

			// The uninstaller stays in the program folder as a copy of this file.
			string uninstaller = Path.Combine(dir, "Uninstall.exe");
			// When setup already runs as Uninstall.exe, copying the file onto itself would fail,
			// so the copy is skipped.
			if (!String.Equals(Path.GetFullPath(SelfPath), uninstaller, StringComparison.OrdinalIgnoreCase)) {
				Retry(delegate { File.Copy(SelfPath, uninstaller, true); });
			}
			// Size of the uninstaller plus the uncompressed payload, in bytes, used for
			// EstimatedSize.
			bytes += new FileInfo(uninstaller).Length;

			progress(97, "Finishing…");
			// SetShortcutAppId runs after WriteShortcut because it works on the saved .lnk file. A
			// failure there is only logged.
			if (!o.NoShortcuts) {
				string app = Path.Combine(dir, "Ixlemex.exe");
				WriteShortcut(StartMenuShortcut, app, dir);
				try { Common.SetShortcutAppId(StartMenuShortcut, "LearnIxlemex.Ixlemex"); }
				catch (Exception e) { Log("the Start menu shortcut has no app ID: " + e.Message); }
				// Only the interactive install touches the Startup shortcut, so a quiet install
				// leaves the earlier sign-in choice as it was.
				if (!o.Quiet) SetStartAtSignIn(o, dir, o.StartAtSignIn);
			}
			if (!o.NoRegistry) WriteUninstallEntry(dir, bytes);
			progress(100, "");
			Log("installed " + installed.Count + " files");
		}

		/// <summary>
		/// UseShellExecute is false, so the executable is started directly with dir as its working
		/// folder. A failure is logged, not thrown.
		/// </summary>
		public static void Launch(string dir) {
			string app = Path.Combine(dir, "Ixlemex.exe");
			try {
				ProcessStartInfo s = new ProcessStartInfo(app);
				s.WorkingDirectory = dir;
				s.UseShellExecute = false;
				using (Process.Start(s)) { }
			} catch (Exception e) { Log("Ixlemex was not started: " + e.Message); }
		}

		/// <summary>
		/// Expected to run from outside the program folder, either staged by StageUninstall or from
		/// elsewhere. Every step logs its failure and carries on, so one locked file does not stop
		/// the rest.
		/// </summary>
		public static void Uninstall(Options o) {
			string dir = o.Dir;
			Log("uninstall " + dir + (o.RemoveData ? " (with the user's data)" : ""));
			CloseRunning(dir);

			if (Directory.Exists(dir)) {
				// Only files named in the manifest are deleted, so other files in the folder
				// survive unless a later step removes them.
				foreach (string rel in ReadManifest(dir)) {
					string target = Common.SafeTarget(dir, rel);
					if (target != null) DeleteFile(target);
				}
				DeleteFile(Path.Combine(dir, "install-manifest.txt"));
				string self = Path.GetFullPath(SelfPath);
				string uninstaller = Path.Combine(dir, "Uninstall.exe");
				// An Uninstall.exe that is this very process cannot be deleted while running, so
				// it is left in place.
				if (!String.Equals(self, uninstaller, StringComparison.OrdinalIgnoreCase)) {
					try { DeleteFile(uninstaller); }
					catch (Exception e) { Log("Uninstall.exe stays: " + e.Message); }
				}
				// Ridge\\data is removed as a whole tree, not by the manifest.
				string ridgeData = Path.Combine(dir, "Ridge\\data");
				if (Directory.Exists(ridgeData)) {
					try { Retry(delegate { Directory.Delete(ridgeData, true); }); }
					catch (Exception e) { Log("Ridge\\data stays: " + e.Message); }
				}
				// Removes every now-empty folder, including dir itself when nothing is left.
				RemoveEmptyDirs(dir, true);
				// The shared default folder goes too; our own folder is left
				// to its own uninstaller when that one runs from here.
				if (Directory.Exists(dir) && String.Equals(dir, Common.NormalizeDir(Options.DefaultDir), StringComparison.OrdinalIgnoreCase)
					&& !Common.IsUnder(self, dir)) {
					// This removes whatever remains in the default folder, files not in the
					// manifest included. The IsUnder test on self keeps a process running inside
					// the folder from deleting it.
					try { Retry(delegate { Directory.Delete(dir, true); }); }
					catch (Exception e) { Log("the program folder stays: " + e.Message); }
				}
			}
			// A shortcut is deleted only when ShortcutIsOurs ties it to dir, so another install's
			// shortcut of the same name is kept.
			if (!o.NoShortcuts) {
				foreach (string lnk in new string[] { StartMenuShortcut, StartupShortcut }) {
					try {
						if (File.Exists(lnk) && ShortcutIsOurs(lnk, dir)) File.Delete(lnk);
					} catch (Exception e) { Log("a shortcut stays: " + e.Message); }
				}
			}
			// RemoveUninstallEntry deletes the key only when it points at dir or has no location.
			if (!o.NoRegistry) RemoveUninstallEntry(dir);
			// DataDir and CacheDir are deleted only when the user asked. A folder that stays
			// locked after the retries is logged and kept.
			if (o.RemoveData) {
				foreach (string d in new string[] { o.DataDir, o.CacheDir }) {
					try { if (Directory.Exists(d)) Retry(delegate { Directory.Delete(d, true); }); }
					catch (Exception e) { Log("the data folder stays: " + e.Message); }
				}
			}
			Log("uninstalled");
		}

		public static string StartMenuShortcut {
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Ixlemex.lnk"); }
		}
		public static string StartupShortcut {
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Ixlemex.lnk"); }
		}

		/// <summary>
		/// Late-bound call through reflection, which lets COM objects be used without an interop
		/// assembly.
		/// </summary>
		private static object Com(object target, string name, BindingFlags how, params object[] args) {
			return target.GetType().InvokeMember(name, how, null, target, args);
		}

		/// <summary>
		/// WScript.Shell's CreateShortcut loads an existing .lnk or starts a new one in memory.
		/// Nothing is written until Save.
		/// </summary>
		private static object OpenShortcut(string lnk) {
			object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
			return Com(shell, "CreateShortcut", BindingFlags.InvokeMethod, lnk);
		}

		/// <summary>
		/// Failures are logged and swallowed, so a missing shortcut never fails the install. ",0"
		/// selects the first icon in the target.
		/// </summary>
		private static void WriteShortcut(string lnk, string target, string dir) {
			try {
				Directory.CreateDirectory(Path.GetDirectoryName(lnk));
				object s = OpenShortcut(lnk);
				Com(s, "TargetPath", BindingFlags.SetProperty, target);
				Com(s, "Arguments", BindingFlags.SetProperty, "");
				Com(s, "WorkingDirectory", BindingFlags.SetProperty, dir);
				Com(s, "IconLocation", BindingFlags.SetProperty, target + ",0");
				Com(s, "Description", BindingFlags.SetProperty, "Ixlemex");
				Com(s, "Save", BindingFlags.InvokeMethod);
			} catch (Exception e) { Log("shortcut not written (" + lnk + "): " + e.Message); }
		}

		/// <summary>
		/// Any failure to read the shortcut returns false, so an unreadable shortcut counts as
		/// foreign and is left alone.
		/// </summary>
		private static bool ShortcutIsOurs(string lnk, string dir) {
			try {
				object s = OpenShortcut(lnk);
				string target = Com(s, "TargetPath", BindingFlags.GetProperty) as string;
				string args = Com(s, "Arguments", BindingFlags.GetProperty) as string;
				// A shortcut also counts as ours when its arguments name a path inside the folder.
				// The trailing backslash keeps "Ixlemex2" from matching "Ixlemex".
				if (Common.IsUnder(target, dir)) return true;
				return !String.IsNullOrEmpty(args) && args.IndexOf(Common.NormalizeDir(dir) + "\\", StringComparison.OrdinalIgnoreCase) >= 0;
			} catch { return false; }
		}

		// The checkbox decides whether Ixlemex opens at sign-in.
		private static void SetStartAtSignIn(Options o, string dir, bool on) {
			string lnk = StartupShortcut;
			// A shortcut at the same path that points elsewhere is neither replaced nor deleted.
			bool foreign = File.Exists(lnk) && !ShortcutIsOurs(lnk, dir);
			if (foreign) { Log("the Startup shortcut belongs to another Ixlemex and stays as it is"); return; }
			// setup.json in the data folder records only the choice not to start at sign-in.
			// Turning it on deletes the file, and turning it off writes it.
			string flag = Path.Combine(o.DataDir, "setup.json");
			try {
				if (on) {
					WriteShortcut(lnk, Path.Combine(dir, "Ixlemex.exe"), dir);
					if (File.Exists(flag)) File.Delete(flag);
				} else {
					if (File.Exists(lnk)) File.Delete(lnk);
					Directory.CreateDirectory(o.DataDir);
					File.WriteAllText(flag, "{ \"startAtSignIn\": false }", new UTF8Encoding(false));
				}
			} catch (Exception e) { Log("the sign-in choice was not saved: " + e.Message); }
		}

		// These settings live under this account, no administrator rights.
		public static string InstalledVersion(string dir) {
			try {
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
					if (key == null) return "";
					string location = key.GetValue("InstallLocation") as string;
					if (String.IsNullOrEmpty(location) || !String.Equals(Common.NormalizeDir(location), dir, StringComparison.OrdinalIgnoreCase)) return "";
					return key.GetValue("DisplayVersion") as string ?? "";
				}
			} catch { return ""; }
		}

		/// <summary>
		/// Raw InstallLocation, not normalized; "" when the key or value is missing or unreadable.
		/// </summary>
		public static string RegisteredDir() {
			try {
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
					return key == null ? "" : (key.GetValue("InstallLocation") as string ?? "");
				}
			} catch { return ""; }
		}

		private static void WriteUninstallEntry(string dir, long bytes) {
			try {
				string uninstaller = Path.Combine(dir, "Uninstall.exe");
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
					key.SetValue("DisplayName", "Ixlemex");
					key.SetValue("DisplayVersion", "3.3.12");
					key.SetValue("Publisher", "Ixlemex");
					key.SetValue("DisplayIcon", Path.Combine(dir, "Ixlemex.exe") + ",0");
					key.SetValue("InstallLocation", dir);
					key.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
					key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /uninstall /quiet");
					// The size is given in KB and capped at int.MaxValue to fit a DWORD; for
					// example, 52,428,800 bytes gives 51,200.
					key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, bytes / 1024), RegistryValueKind.DWord);
					key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
					key.SetValue("URLInfoAbout", "https://product.example");
					key.SetValue("NoModify", 1, RegistryValueKind.DWord);
					key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
				}
			} catch (Exception e) { Log("the uninstall entry was not written: " + e.Message); }
		}

		private static void RemoveUninstallEntry(string dir) {
			try {
				string where = RegisteredDir();
				// A key naming another folder belongs to a different install and is kept. A key
				// with no location is removed.
				if (where != "" && !String.Equals(Common.NormalizeDir(where), dir, StringComparison.OrdinalIgnoreCase)) return;
				Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
			} catch (Exception e) { Log("the uninstall entry stays: " + e.Message); }
		}

		// A running file cannot be deleted from inside its own folder, so it
		// uninstalls from a copy in %TEMP%.
		public static bool StageUninstall(Options o, string[] args) {
			// Returns false when already staged or when not running from inside o.Dir, and the
			// caller uninstalls in place. The staged copy sits in %TEMP%, so it would fail the
			// IsUnder test as well.
			if (o.Staged || !Common.IsUnder(SelfPath, o.Dir)) return false;
			// The process ID in the name keeps concurrent runs from overwriting each other's copy.
			string copy = Path.Combine(Path.GetTempPath(), "Ixlemex-Uninstall-" + Process.GetCurrentProcess().Id + ".exe");
			File.Copy(SelfPath, copy, true);
			StringBuilder copyArgs = new StringBuilder("/uninstall /staged \"/dir=" + o.Dir + "\"");
			foreach (string arg in args) {
				string key = arg.TrimStart('/', '-').ToLowerInvariant();
				// Every original argument except uninstall, staged and dir= is passed on, with its
				// quotes removed and the whole thing quoted again. For example, "/uninstall
				// /quiet" becomes: /uninstall /staged "/dir=…" "/quiet".
				if (key != "uninstall" && key != "staged" && !key.StartsWith("dir=")) copyArgs.Append(" \"").Append(arg.Replace("\"", "")).Append('"');
			}
			ProcessStartInfo run = new ProcessStartInfo(copy, copyArgs.ToString());
			run.UseShellExecute = false;
			run.WorkingDirectory = Path.GetTempPath();
			// The copy is started and not waited for; true tells the caller the copy now does the
			// work.
			using (Process.Start(run)) { }
			return true;
		}

		/// <summary>
		/// Three pings to the loopback address give about two seconds for this process to exit
		/// before cmd deletes its file. The working folder is %TEMP%, so cmd holds no handle on the
		/// program folder.
		/// </summary>
		public static void DeleteSelfLater() {
			try {
				ProcessStartInfo run = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
					"/d /c ping -n 3 127.0.0.1 >nul & del /f /q \"" + SelfPath + "\"");
				run.UseShellExecute = false;
				run.CreateNoWindow = true;
				run.WorkingDirectory = Path.GetTempPath();
				using (Process.Start(run)) { }
			} catch { }
		}
	}

	/// <summary>
	/// Dialog for the interactive install. One button first starts the install and then, once done,
	/// closes the form, which launches the program only after success.
	/// </summary>
	internal class SetupForm : Form {
		private readonly Options o;
		private readonly Label text = new Label();
		private readonly CheckBox signIn = new CheckBox();
		private readonly ProgressBar bar = new ProgressBar();
		private readonly Button action = new Button(), cancel = new Button();
		private readonly BackgroundWorker worker = new BackgroundWorker();
		private bool done, failed;

		public SetupForm(Options options) {
			o = options;
			// Compared with the built-in version below to word the prompt as an update or a fresh
			// install.
			string installed = Engine.InstalledVersion(o.Dir);
			Text = "ElvoTec";
			Font = SystemFonts.MessageBoxFont;
			AutoScaleMode = AutoScaleMode.Dpi;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false; MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(440, 196);
			try { Icon = Icon.ExtractAssociatedIcon(Engine.SelfPath); } catch { }

			text.SetBounds(20, 18, 400, 76);
			text.Text = (installed != "" && installed != "3.3.12"
				? "Setup will update Ixlemex " + installed + " to 3.3.12."
				: "Setup will install Ixlemex 3.3.12 on this computer.")
				+ "\r\n\r\nIxlemex is installed for your account only. Administrator rights are not needed.";
			// The checkbox and the progress bar share the same place; Begin hides the one and
			// shows the other.
			signIn.SetBounds(20, 104, 400, 24);
			signIn.Text = "&Start Ixlemex when I sign in";
			signIn.Checked = true;
			bar.SetBounds(20, 106, 400, 18);
			bar.Visible = false;
			action.SetBounds(244, 152, 86, 28);
			action.Text = "&Install";
			cancel.SetBounds(336, 152, 86, 28);
			cancel.Text = "Cancel";
			AcceptButton = action;
			CancelButton = cancel;
			Controls.AddRange(new Control[] { text, signIn, bar, action, cancel });

			action.Click += delegate { if (done) Close(); else Begin(); };
			cancel.Click += delegate { Close(); };
			worker.WorkerReportsProgress = true;
			// DoWork runs on a worker thread, and ReportProgress sends each step to
			// ProgressChanged on the UI thread, where the bar can be touched.
			worker.DoWork += delegate { Engine.Install(o, delegate(int percent, string state) { worker.ReportProgress(percent, state); }); };
			// Clamped because a ProgressBar throws for values outside its 0 to 100 range.
			worker.ProgressChanged += delegate(object s, ProgressChangedEventArgs e) { bar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage)); };
			worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e) { Finish(e.Error); };
			// Closing is refused while the worker runs, so an install cannot be cut off halfway
			// from the dialog.
			FormClosing += delegate(object s, FormClosingEventArgs e) { if (worker.IsBusy) e.Cancel = true; };
			// Cancelling before the install leaves done false, so nothing is launched.
			FormClosed += delegate { if (done && !failed && !o.NoLaunch) Engine.Launch(o.Dir); };
		}

		private void Begin() {
			// Copied before RunWorkerAsync, so Engine.Install reads the user's choice and not the
			// default.
			o.StartAtSignIn = signIn.Checked;
			signIn.Visible = false;
			bar.Visible = true;
			action.Enabled = false;
			cancel.Enabled = false;
			text.Text = "Installing Ixlemex…";
			worker.RunWorkerAsync();
		}

		/// <summary>
		/// Runs on the UI thread with the worker's exception, or null on success. The full
		/// exception goes to the log, and only its message goes to the dialog.
		/// </summary>
		private void Finish(Exception error) {
			done = true;
			failed = error != null;
			bar.Visible = false;
			if (failed) {
				Engine.Log("install failed: " + error);
				text.Text = "Ixlemex could not be installed.\r\n\r\n" + error.Message;
				action.Text = "Close";
			} else {
				text.Text = "Ixlemex is installed.\r\n\r\nSelect Finish to start Ixlemex. It rests on the right edge of your screen.";
				action.Text = "&Finish";
			}
			action.Enabled = true;
			cancel.Visible = false;
			AcceptButton = action;
			// Escape now clicks the same button, so it closes the form, and on success that also
			// launches the program.
			CancelButton = action;
			action.Focus();
		}
	}

	/// <summary>
	/// Confirmation dialog. Its buttons set DialogResult to OK or Cancel, which closes the dialog
	/// when it is shown with ShowDialog.
	/// </summary>
	internal class UninstallForm : Form {
		private readonly CheckBox data = new CheckBox();
		/// <summary>
		/// Read after the dialog closes to decide whether DataDir and CacheDir are removed.
		/// </summary>
		public bool RemoveData { get { return data.Checked; } }

		public UninstallForm() {
			Text = "Uninstall Ixlemex";
			Font = SystemFonts.MessageBoxFont;
			AutoScaleMode = AutoScaleMode.Dpi;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false; MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(440, 160);
			try { Icon = Icon.ExtractAssociatedIcon(Engine.SelfPath); } catch { }

			Label text = new Label();
			text.SetBounds(20, 18, 400, 40);
			text.Text = "Do you want to remove Ixlemex from this computer?";
			data.SetBounds(20, 66, 400, 24);
			data.Text = "&Also remove my progress and settings";
			// Unchecked by default, so the user's data is kept unless they ask otherwise.
			data.Checked = false;
			Button yes = new Button(), no = new Button();
			yes.SetBounds(244, 116, 86, 28);
			yes.Text = "&Uninstall";
			yes.DialogResult = DialogResult.OK;
			no.SetBounds(336, 116, 86, 28);
			no.Text = "Cancel";
			no.DialogResult = DialogResult.Cancel;
			AcceptButton = yes;
			CancelButton = no;
			Controls.AddRange(new Control[] { text, data, yes, no });
		}
	}
}
