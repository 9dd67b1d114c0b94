/*
 * Runs one update inside the updater's window. Start fetches every manifest source on its own
 * background thread, and the first one that parses fully hands off to StartPackageDownload. That
 * method downloads the missing packages through DownloadPackage and extracts them to temporary
 * files. It then stops Songr and swaps the files into place, keeping .bak copies so it can roll
 * back. Worker threads reach the controls only through the private Invoke, which checks the run's
 * token first, so Retry can supersede an earlier run. Failures end in ShowError, and the other
 * paths end the process through Program.Exit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using Songr.Core;
using Songr.Core.ApplicationServices;

namespace Songr.Updater
{
	public partial class Form1 : Form
	{


		public Form1()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Start cancels this token before making a new one, so threads of an earlier run throw at
		/// their next check.
		/// </summary>
		CancellationToken currentCancellationToken;
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (!startedOnce)
				Start();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			if (faulted)
				Program.Exit(SongrUpdaterReturnCode.Error);
			else
				Program.Exit(SongrUpdaterReturnCode.FormClosed);
		}

		static string[] LookupUrls = new[] { @"http://deployment.example/services/songr-deployment.txt", @"http://www.deployment-mirror.example/songr-deployment.txt" };

		private void RunThread(ThreadStart p)
		{
			new Thread(p) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Ten-second timeouts and no caching, so each run sees the current manifest and package
		/// bytes.
		/// </summary>
		static HttpWebRequest CreateRequest(Uri url)
		{
			var r = (HttpWebRequest)WebRequest.Create(url);
			r.UserAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT " + Environment.OSVersion.Version + "; .NET " + Environment.Version + "; Trident/6.0; SongrUpdater)";
			r.Accept = "text/html, application/xhtml+xml, */*";
			r.AutomaticDecompression = DecompressionMethods.Deflate;
			r.Headers["Accept-Language"] = "en-US,en;q=0.8";
			r.Timeout = 10000;
			r.ReadWriteTimeout = 10000;
			r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
			return r;
		}

		private void button1_Click(object sender, EventArgs e)
		{
			this.Start();
		}

		public void Start()
		{
			faulted = false;
			if (currentCancellationToken != null)
				currentCancellationToken.Cancel();

			var ct = new CancellationToken();
			this.currentCancellationToken = ct;

			this.button1.Visible = false;

			this.progressBar1.Style = ProgressBarStyle.Marquee;
			this.label1.Text = "Updating Songr...";

			int started = 0;

			var urls = new List<string>(LookupUrls);

			var extraurls = Registry.GetValue(@"HKEY_CURRENT_USER\Software\dranotia\Songr", "OverrideUpdateUrls", null) as string;
			if (extraurls != null)
			{
				foreach (var w in extraurls.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
				{
					if (w.Length == 0) continue;
					var url = w.Substring(1);
					if (w.StartsWith("+") && !urls.Contains(url)) urls.Add(url);
					if (w.StartsWith("-")) urls.Remove(url);
				}
			}


			// Only failures decrement remaining. If two sources both fail, the second failure
			// brings it to 0, and because started is still 0, that source's error is shown.
			var remaining = urls.Count;
			foreach (var item in urls)
			{
				RunThread(() =>
					{
						try
						{
							var request = CreateRequest(new Uri(item));
							using (var response = request.GetResponse())
							{
								using (var sr = new StreamReader(response.GetResponseStream()))
								{
									var str = sr.ReadToEnd();
									// Manifest: a first non-empty line "Deployment:<id>", then
									// "Url:<template>" lines and "name=size=servers" package
									// lines, closed by "---"; lines after the separator are never
									// read.
									var lines = str.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

									var dataUrls = new List<string>();
									var deps = new List<Package>();
									bool sep = false;
									string deployment = null;
									foreach (var elt in lines)
									{
										var line = elt.Trim();
										if (String.IsNullOrEmpty(line)) continue;

										if (deployment == null)
										{
											if (line.StartsWith("Deployment:"))
											{
												deployment = line.Substring("Deployment:".Length);
											}
											else
											{
												throw new InvalidDataException();
											}
										}

										if (line.StartsWith("Url:"))
										{
											dataUrls.Add(line.Substring("Url:".Length));
										}

										if (line == "---")
										{
											sep = true;
											break;
										}

										// Lines with a colon are never packages. A package line
										// needs three '='-separated fields; fewer, or a
										// non-numeric size, throws and fails the source. An empty
										// third field leaves Servers null.
										if (!line.Contains(":"))
										{
											var fields = line.Split('=');
											deps.Add(new Package() { Name = fields[0], Size = int.Parse(fields[1]), Servers = String.IsNullOrEmpty(fields[2]) ? null : fields[2].Split(',') });
										}
									}

									if (!sep) throw new InvalidDataException();

									// Increment returns 1 only for the first source that parses,
									// so any later ones are dropped.
									if (Interlocked.Increment(ref started) == 1)
									{
										try
										{

											StartPackageDownload(str, deployment, deps, dataUrls, ct);
										}
										catch (Exception ex)
										{
											ShowError(ex, ct);
										}
									}
								}
							}
						}
						catch (Exception ex)
						{
							if (Interlocked.Decrement(ref remaining) == 0)
							{
								Thread.MemoryBarrier();
								if (started == 0)
								{
									ShowError(ex, ct);
								}
							}
						}
					});
			}


		}

		/// <summary>
		/// Runs on the winning worker thread and ends the process itself on every normal path;
		/// exceptions reach the caller's ShowError.
		/// </summary>
		private void StartPackageDownload(string rawText, string deployment, List<Package> packages, List<string> dataurls, CancellationToken ct)
		{

			var assemblyDirectory = Path.GetDirectoryName(typeof(Form1).Assembly.Location);
			var progFiles = Path.GetFullPath(Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? Environment.GetEnvironmentVariable("ProgramFiles"));
			var appDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Songr");
			string destDir = null;
			// Under Program Files the updater copies itself and its config to LocalAppData\Songr
			// and installs there; elsewhere it installs beside its own exe.
			if (assemblyDirectory.StartsWith(progFiles, StringComparison.OrdinalIgnoreCase))
			{
				//Must self-update
				destDir = appDirectory;
				Directory.CreateDirectory(destDir);
				File.Copy(typeof(Form1).Assembly.Location, Path.Combine(destDir, "SongrUpdater.exe"), true);
				File.Copy(typeof(Form1).Assembly.Location + ".config", Path.Combine(destDir, "SongrUpdater.exe.config"), true);
			}
			else
			{
				destDir = assemblyDirectory;
			}


			Directory.CreateDirectory(destDir);

			var packagesDirectory = Path.Combine(destDir, "packages");
			Directory.CreateDirectory(packagesDirectory);

			var extractionSuperTempDirectory = Path.Combine(destDir, "packages-extracted");
			Directory.CreateDirectory(extractionSuperTempDirectory);

			List<string> installedPackages = new List<string>();
			string installedPackagesFile = Path.Combine(destDir, "installed-packages.ini");
			if (File.Exists(installedPackagesFile)) installedPackages = new List<string>(File.ReadAllLines(installedPackagesFile));

			List<Package> requiredPackages = new List<Package>();

			// A package is downloaded only when it isn't listed as installed and its .dat is
			// missing or not exactly Size bytes, so a prefetched file is reused.
			int downloadSize = 0;
			foreach (var item in packages)
			{
				if (!installedPackages.Contains(item.Name))
				{
					var packagePath = Path.Combine(packagesDirectory, item.Name + ".dat");
					if (!File.Exists(packagePath) || new FileInfo(packagePath).Length != item.Size)
					{
						downloadSize += item.Size;
						requiredPackages.Add(item);
					}

				}
			}


			bool hasUpdates = false;

			// Any package not listed as installed counts as an update, even when nothing needs
			// downloading.
			foreach (var item in packages)
			{
				if (!installedPackages.Contains(item.Name))
				{
					hasUpdates = true;
				}
			}

			if (!hasUpdates)
			{
				Invoke(() =>
				{
					if (Array.IndexOf(Program.Args, "--notifyuptodate") != -1)
					{
						this.Visible = false;
						MessageBox.Show(null, "Your version of Songr is up to date.", "Songr", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
					}
				}, ct);

				if (Array.IndexOf(Program.Args, "--alwayslaunch") != -1)
				{
					MaybeLaunch(destDir);
				}
				Program.Exit(SongrUpdaterReturnCode.NoUpdates);
			}

			if (Array.IndexOf(Program.Args, "--askconfirmation") != -1)
			{
				Invoke(() =>
				{
					bool wasVisible = this.Visible;
					this.Visible = false;
					if (MessageBox.Show(null, "A new version is available. Do you want to install it now?", "Songr", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) != DialogResult.OK)
					{
						Program.Exit(SongrUpdaterReturnCode.UserRefused);
					}
					this.Visible = wasVisible;
				}, ct);
			}

			Invoke(() =>
			{
				this.progressBar1.Style = ProgressBarStyle.Blocks;
			}, ct);

			int downloaded = 0;
			foreach (var item in requiredPackages)
			{
				DownloadPackage(item, packagesDirectory, dataurls, downloaded, downloadSize, ct);
				downloaded += item.Size;
			}

			Invoke(() =>
			{
				this.progressBar1.Value = 100;
			}, ct);


			// --prefetch stops after downloading; a later run finds the .dat files in place and
			// only installs.
			if (Array.IndexOf(Program.Args, "--prefetch") != -1)
			{
				Program.Exit(SongrUpdaterReturnCode.Prefetched);
			}

			// With the list gone, a failure from here on leaves every package counted as not
			// installed on the next run.
			File.Delete(installedPackagesFile);

			var mappings = new Dictionary<string, string>();

			var newInstalledPackagesList = new List<string>();
			newInstalledPackagesList.Add("Deployment: " + deployment);
			foreach (var item in packages)
			{
				newInstalledPackagesList.Add(item.Name);
				if (!installedPackages.Contains(item.Name))
				{
					// Layout: a '-' byte, three skipped bytes, then gzip records of an Int32 type
					// (0 ends, 1 is a file), a string path, and an Int64 length followed by that
					// many bytes.
					using (var fs = File.Open(Path.Combine(packagesDirectory, item.Name + ".dat"), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
					{
						if (fs.ReadByte() != '-') throw new InvalidDataException("Invalid package header.");
						fs.ReadByte();
						fs.ReadByte();
						fs.ReadByte();

						using (var gzip = new GZipStream(fs, CompressionMode.Decompress))
						{
							using (var reader = new BinaryReader(gzip))
							{
								while (true)
								{
									int type = reader.ReadInt32();
									if (type == 0) break;
									if (type != 1) throw new InvalidDataException();

									var path = reader.ReadString();
									int length = (int)reader.ReadInt64();

									var tempExtractionPath = Path.Combine(extractionSuperTempDirectory, Guid.NewGuid() + ".tmp");
									using (var tempFile = File.Open(tempExtractionPath, FileMode.Create, FileAccess.Write, FileShare.Delete))
									{

										byte[] buffer = new byte[81920];
										int read;
										int remaining = length;
										// Reading at most the record's remaining bytes keeps the
										// next header in the stream; an early end leaves remaining
										// above 0 and rejects the package.
										while (remaining > 0 && ((read = gzip.Read(buffer, 0, Math.Min(buffer.Length, remaining))) != 0))
										{
											remaining -= read;
											tempFile.Write(buffer, 0, read);
											ct.ThrowIfCanceled();

										}
										if (remaining != 0) throw new InvalidDataException();
									}

									// Nothing is moved yet; the temp-to-target pairs wait in
									// mappings until every package has been extracted.
									var destPath = CombineWithin(destDir, path);
									Directory.CreateDirectory(Path.GetDirectoryName(destPath));

									mappings[tempExtractionPath] = destPath;
								}
							}
						}
					}
				}
			}

			// Songr instances are killed so their files can be replaced, with up to two seconds'
			// wait each; failures are ignored.
			foreach (var item in Process.GetProcesses().Where(p => Program.IsProgram(p, "Songr")))
			{
				try
				{
					item.Kill();
					item.WaitForExit(2000);
				}
				catch (Exception)
				{
				}
			}

			// A cache folder that cannot be deleted gets an invalid.ini written into it instead.
			var htmlCache = Path.Combine(appDirectory, "Html");
			if (Directory.Exists(htmlCache))
			{
				foreach (var directory in Directory.GetDirectories(htmlCache))
				{
					try
					{
						Directory.Delete(directory, true);
					}
					catch (Exception)
					{
						File.WriteAllText(Path.Combine(directory, "invalid.ini"), "");
					}
				}
			}

			foreach (var kvp in mappings)
			{
				var target = kvp.Value;
				File.Delete(target + ".bak");
			}

			bool success = false;
			try
			{
				// Each existing target becomes .bak before its new file moves in, so a failure
				// midway can be undone below.
				foreach (var kvp in mappings)
				{
					var target = kvp.Value;
					var source = kvp.Key;
					File.Delete(target + ".bak");
					if (File.Exists(target)) MoveEx(target, target + ".bak");
					MoveEx(source, target);
				}

				success = true;

				// Writing under a '$' name and then renaming means a partly written list never
				// takes the ini's name.
				File.WriteAllLines(installedPackagesFile + "$", newInstalledPackagesList.ToArray());
				File.Delete(installedPackagesFile);
				MoveEx(installedPackagesFile + "$", installedPackagesFile);




				foreach (var kvp in mappings)
				{
					var target = kvp.Value;
					File.Delete(target + ".bak");
				}
			}
			catch (Exception)
			{
				// Before every file is placed, each target with a .bak is restored, while targets
				// that had no earlier file keep the new one. After that point nothing is restored.
				if (!success)
				{
					foreach (var kvp in mappings)
					{
						var target = kvp.Value;
						var bak = target + ".bak";
						if (File.Exists(bak))
						{
							if (File.Exists(target)) File.Delete(target);
							MoveEx(bak, target);
						}
					}
				}
				throw;
			}

			MaybeLaunch(destDir);
			Program.Exit(SongrUpdaterReturnCode.Installed);

		}

		/// <summary>
		/// Resolves the entry against the base and requires the result to start with base plus
		/// separator: with base C:\App, "data\x.dll" passes, while "..\x.dll" (C:\x.dll) and "."
		/// throw.
		/// </summary>
		private static string CombineWithin(string baseDir, string relativePath)
		{
			var basePath = Path.GetFullPath(baseDir);
			var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
			var prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
			if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("Invalid package entry path.");
			return fullPath;
		}

		/// <summary>
		/// Needs --launch. Everything after "--launch" in the raw command line becomes Songr's
		/// arguments, so "--launch -a b" passes " -a b"; Program.Main cuts those arguments from
		/// Args.
		/// </summary>
		private static void MaybeLaunch(string destDir)
		{
			if (Array.IndexOf(Program.Args, "--launch") != -1)
			{
				var startInfo = new ProcessStartInfo(Path.Combine(destDir, "Songr.exe"));
				var index = Environment.CommandLine.IndexOf("--launch");
				if (index != -1)
				{
					startInfo.Arguments = Environment.CommandLine.Substring(index + "--launch".Length);
				}
				Process.Start(startInfo);
			}
		}

		/// <summary>
		/// Compares only the first character of each path, the drive letter for absolute paths: the
		/// same letter renames, while C: to D: copies and then deletes.
		/// </summary>
		private void MoveEx(string src, string dest)
		{
			if (char.ToUpper(src[0]) == char.ToUpper(dest[0]))
			{
				File.Move(src, dest);
			}
			else
			{
				File.Copy(src, dest);
				File.Delete(src);
			}
		}

		/// <summary>
		/// Tries the data URLs in index order, skipping indices missing from Servers, with '@'
		/// replaced by the package name. Each attempt runs on a background thread while this one
		/// waits. The first download of exactly Size bytes replaces the .dat and returns; otherwise
		/// the last error or a "No server delivers" error is thrown.
		/// </summary>
		private void DownloadPackage(Package item, string packagesDir, List<string> dataurls, int initialDownloaded, int totalDownload, CancellationToken ct)
		{
			var path = Path.Combine(packagesDir, item.Name + ".dat");
			int completed = 0;
			int retry = Interlocked.Increment(ref retryIndex);
			Exception ex = null;
			for (int serverId = 0; serverId < dataurls.Count; serverId++)
			{
				Invoke(() =>
				{
					// Bytes done over all required bytes: 500 of 2000 shows 25.
					this.progressBar1.Value = (int)((double)initialDownloaded / totalDownload * 100);
				}, ct);
				if (item.Servers == null || Array.IndexOf(item.Servers, ("" + serverId)) != -1)
				{

					string url = dataurls[serverId].Replace("@", item.Name);
					var downloadFinished = new ManualResetEvent(false);
					var downloadCancellation = new CancellationToken();
					RunThread(() =>
					{
						try
						{
							int downloadedCurrent = initialDownloaded;

							// The call number and the server index keep temp names distinct across
							// calls and attempts.
							var tempPath = path + "-" + retry + "-" + serverId + ".tmp";
							var request = CreateRequest(new Uri(url));
							using (var r = request.GetResponse())
							{
								using (var s = r.GetResponseStream())
								{
									using (var fs = File.Open(tempPath, FileMode.Create, FileAccess.Write, FileShare.Delete))
									{
										byte[] buffer = new byte[81920];
										int read;
										while ((read = s.Read(buffer, 0, buffer.Length)) != 0)
										{
											fs.Write(buffer, 0, read);
											downloadCancellation.ThrowIfCanceled();
											downloadedCurrent += read;
											Invoke(() =>
											{
												this.progressBar1.Value = (int)((double)downloadedCurrent / totalDownload * 100);
											}, ct);
										}
										if (fs.Length != item.Size)
										{
											throw new InvalidDataException("Incorrect download size.");
										}
									}
								}
							}

							ct.ThrowIfCanceled();
							downloadCancellation.ThrowIfCanceled();

							File.Delete(path);
							MoveEx(tempPath, path);
							Interlocked.Increment(ref completed);
						}
						catch (Exception e)
						{
							ex = e;
						}

						downloadFinished.Set();
					});

					downloadFinished.WaitOne();
					downloadFinished.Dispose();
					downloadCancellation.Cancel();
					// Makes completed and ex, which the worker sets, visible before they are read.
					Thread.MemoryBarrier();

					if (completed != 0) return;



				}
			}
			throw ex ?? new InvalidDataException("No server delivers " + item.Name + ".");
		}

		void ShowError(Exception ex, CancellationToken cancellation)
		{
			// Errors from a superseded run are dropped; on a worker thread the call is re-posted
			// to the UI thread.
			if (cancellation.IsCanceled) return;

			if (this.InvokeRequired)
			{
				Invoke(() => ShowError(ex, cancellation), cancellation);
				return;
			}

			faulted = true;

			// With --hide no window is shown, so the process exits with Error instead.
			if (Array.IndexOf(Program.Args, "--hide") != -1)
			{
				Program.Exit(SongrUpdaterReturnCode.Error);
			}

			progressBar1.Value = 0;
			progressBar1.Style = ProgressBarStyle.Blocks;
			this.label1.Text = "ERROR:" + ex.Message;
			this.button1.Visible = true;
		}


		/// <summary>
		/// Static; OnFormClosed reads it to pick Error or FormClosed.
		/// </summary>
		static bool faulted;
		bool startedOnce;
		int retryIndex;

		/// <summary>
		/// A worker of a superseded run throws here instead of touching the controls.
		/// </summary>
		private void Invoke(Action action, CancellationToken cancellation)
		{
			cancellation.ThrowIfCanceled();
			base.Invoke(action);
		}
		/// <summary>
		/// Inside Form1 this nested type is used instead of System.Threading.CancellationToken; its
		/// volatile flag is set once and never cleared.
		/// </summary>
		class CancellationToken
		{
			volatile bool canceled;
			public void Cancel()
			{
				canceled = true;
			}

			public void ThrowIfCanceled()
			{
				if (canceled) throw new OperationCanceledException();
			}

			public bool IsCanceled { get { return canceled; } }

		}

		/// <summary>
		/// Name also names the .dat file, Size is the exact expected byte length, and Servers holds
		/// allowed URL indices as strings, or null for all.
		/// </summary>
		class Package
		{
			public string Name;
			public int Size;
			public string[] Servers;
		}
	}
}
