/*
 * Runs the built updater under Mono as a child process against a local HTTP server from
 * DeploymentServer, then checks its exit code and the files it leaves in the app folder. Each test
 * gets its own instance: the constructor makes the temp, app, home and deploy folders, a Mono
 * registry value pointing the updater at this instance's port, and the server. A test first writes
 * packages and a list into deploy through Sample, Package or List, then calls Run, or Start with
 * Answer and Wait. The server reads files from disk on every request, so rewriting the list
 * between runs changes what the next run sees. Dispose kills leftover processes, stops the server
 * and deletes everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Songr.Core.ApplicationServices;
using Songr.Stubs;
using Xunit;

// The updater refuses a second instance: its runs must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Songr.Updater.Tests
{
	// Each test runs the built SongrUpdater.exe under Mono from a fresh folder, with its own HOME whose
	// OverrideUpdateUrls point at a DeploymentServer stand-in serving this test's deploy folder.
	public class UpdaterTests : IDisposable
	{
		/// <summary>
		/// FindRoot walks up from the test binary's folder until it finds a directory containing
		/// src/Updater.
		/// </summary>
		static readonly string Root = FindRoot(AppContext.BaseDirectory);
		readonly string temp = Directory.CreateTempSubdirectory("songr-").FullName;
		readonly string app, home, deploy;
		/// <summary>
		/// The port is chosen before the constructor body runs, so the registry value and Serve use
		/// the same number.
		/// </summary>
		readonly int port = FreePort();
		readonly HttpListener server;
		readonly List<Process> started = new List<Process>();

		public UpdaterTests()
		{
			app = Directory.CreateDirectory(Path.Combine(temp, "app")).FullName;
			home = Directory.CreateDirectory(Path.Combine(temp, "home")).FullName;
			deploy = Directory.CreateDirectory(Path.Combine(temp, "deploy")).FullName;
			foreach (var file in new[] { "SongrUpdater.exe", "SongrUpdater.exe.config" })
				File.Copy(Path.Combine(Root, "src/Updater/bin/Debug", file), Path.Combine(app, file));
			// Mono keeps the CurrentUser registry under HOME/.mono/registry, so a fake HOME is
			// enough to give the updater this value. The first listed URL is this test's server.
			var registry = Directory.CreateDirectory(Path.Combine(home, ".mono/registry/CurrentUser/software/dranotia/songr")).FullName;
			File.WriteAllText(Path.Combine(registry, "values.xml"), "<values><value name=\"OverrideUpdateUrls\" type=\"string\">+http://127.0.0.1:" + port
				+ "/songr-deployment.txt|-http://deployment.example/services/songr-deployment.txt|-http://www.deployment-mirror.example/songr-deployment.txt</value></values>");
			server = DeploymentServer.Serve(deploy, port);
		}

		public void Dispose()
		{
			// Updaters still running, for example after a failed assertion, are killed so the temp
			// folder can be deleted.
			foreach (var process in started)
				if (!process.HasExited) process.Kill();
			server.Stop();
			Directory.Delete(temp, true);
		}

		[Fact]
		public void InstallUnpacksPackagesClearsHtmlCacheAndLaunches()
		{
			Sample();
			// Start removes XDG_DATA_HOME, so this folder sits under HOME/.local/share. The
			// install must delete it.
			var cache = Directory.CreateDirectory(Path.Combine(home, ".local/share/Songr/Html/page")).FullName;

			Assert.Equal(SongrUpdaterReturnCode.Installed, Run("--hide --launch a b"));

			Assert.Equal("hello", File.ReadAllText(Path.Combine(app, "sub/file.txt")));
			Assert.True(File.Exists(Path.Combine(app, "Songr.exe")));
			// Only the stamp is kept; for example, "Deployment:123" gives "123".
			var deployment = File.ReadAllLines(Path.Combine(deploy, "songr-deployment.txt"))[0].Substring("Deployment:".Length);
			// The ini gets "Deployment: " with a space, then the package names in list order.
			// Publish sorts them ordinally, which puts core first.
			Assert.Equal(new[] { "Deployment: " + deployment, "core", "main" }, File.ReadAllLines(Path.Combine(app, "installed-packages.ini")));
			Assert.False(Directory.Exists(cache));
			Assert.Equal("a b", Launched());
			// A second run against the same list has nothing new to install.
			Assert.Equal(SongrUpdaterReturnCode.NoUpdates, Run("--hide"));
		}

		[Fact]
		public void PrefetchDownloadsOnlyAndTheNextRunInstallsWithoutDownloading()
		{
			Sample();
			// A prefetch only stores the packages in app/packages. It unpacks nothing and writes
			// no ini.
			Assert.Equal(SongrUpdaterReturnCode.Prefetched, Run("--hide --prefetch"));
			Assert.True(File.Exists(Path.Combine(app, "packages/core.dat")));
			Assert.True(File.Exists(Path.Combine(app, "packages/main.dat")));
			Assert.False(File.Exists(Path.Combine(app, "sub/file.txt")));
			Assert.False(File.Exists(Path.Combine(app, "installed-packages.ini")));

			// With the server copies gone, any download would get 404, so success proves the
			// prefetched files were used.
			File.Delete(Path.Combine(deploy, "core.dat"));
			File.Delete(Path.Combine(deploy, "main.dat"));
			Assert.Equal(SongrUpdaterReturnCode.Installed, Run("--hide"));
			Assert.Equal("hello", File.ReadAllText(Path.Combine(app, "sub/file.txt")));
		}

		[Fact]
		public void DownloadFallsBackToAllowedServersAndFailsWhenNoneDelivers()
		{
			// FreePort released this port and nothing listens on it, so connections to it are
			// refused.
			var refused = "Url:http://127.0.0.1:" + FreePort() + "/@.dat\n";
			List("Deployment:1\n" + refused + "Url:http://127.0.0.1:" + port + "/@.dat\n"
				+ Package("any", "any.txt", "a") + "\n" + Package("second", "second.txt", "b") + "1\n---\n");
			// The install succeeds even though the first Url refuses, which shows the download
			// falls back to the next Url.
			Assert.Equal(SongrUpdaterReturnCode.Installed, Run("--hide"));
			Assert.Equal("a", File.ReadAllText(Path.Combine(app, "any.txt")));
			Assert.Equal("b", File.ReadAllText(Path.Combine(app, "second.txt")));

			// Only the refused server is listed, so the prefetch must fail and leave no partial
			// more* file.
			List("Deployment:2\n" + refused + Package("more", "more.txt", "c") + "\n---\n");
			Assert.Equal(SongrUpdaterReturnCode.Error, Run("--hide --prefetch"));
			Assert.Empty(Directory.GetFiles(Path.Combine(app, "packages"), "more*"));

			List("Deployment:3\nUrl:http://127.0.0.1:" + port + "/@.dat\n" + Package("unserved", "unserved.txt", "d") + "5\n---\n");
			Assert.Equal(SongrUpdaterReturnCode.Error, Run("--hide --prefetch"));

			// Package writes slow.dat before Trickle reads it. Only the trickle port is listed, so
			// the updater must wait the full 65 seconds; Wait allows 120.
			var slow = FreePort();
			List("Deployment:4\nUrl:http://127.0.0.1:" + slow + "/@.dat\n" + Package("slow", "slow.txt", "e") + "\n---\n");
			Trickle(slow, File.ReadAllBytes(Path.Combine(deploy, "slow.dat")), 65);
			Assert.Equal(SongrUpdaterReturnCode.Installed, Run("--hide"));
			Assert.Equal("e", File.ReadAllText(Path.Combine(app, "slow.txt")));
		}

		[Fact]
		public void SelfUpdateFromProgramFilesInstallsIntoLocalApplicationData()
		{
			Sample();
			// ProgramFiles is set to temp, the parent of app, so the updater runs from inside
			// program files.
			Assert.Equal(SongrUpdaterReturnCode.Installed, Run("--hide", programFiles: temp));

			var local = Path.Combine(home, ".local/share/Songr");
			foreach (var file in new[] { "SongrUpdater.exe", "SongrUpdater.exe.config", "sub/file.txt", "Songr.exe", "installed-packages.ini" })
				Assert.True(File.Exists(Path.Combine(local, file)), file);
			// The listing is sorted so the comparison does not depend on directory order.
			Assert.Equal(new[] { "SongrUpdater.exe", "SongrUpdater.exe.config" }, Directory.GetFileSystemEntries(app, "*").Select(Path.GetFileName).Order());
		}

		[Fact]
		public void AskFirstRefusedInstallsNothing()
		{
			Sample();
			// Start rather than Run, so the test can answer the dialog while the updater waits.
			var updater = Start("--hide --askconfirmation");
			Answer("Escape");
			Assert.Equal(SongrUpdaterReturnCode.UserRefused, Wait(updater));
			Assert.False(File.Exists(Path.Combine(app, "installed-packages.ini")));
			Assert.False(File.Exists(Path.Combine(app, "sub/file.txt")));
		}

		[Fact]
		public void UpToDateIsToldAndStillLaunched()
		{
			Sample();
			Assert.Equal(SongrUpdaterReturnCode.Installed, Run("--hide"));
			var updater = Start("--hide --notifyuptodate --alwayslaunch --launch x");
			Answer("Return");
			Assert.Equal(SongrUpdaterReturnCode.NoUpdates, Wait(updater));
			Assert.Equal("x", Launched());
		}

		[Fact]
		public void BadListAndEntryLeavingTheFolderAreErrors()
		{
			// A list without a Deployment line is an error.
			List("Songr\n---\n");
			Assert.Equal(SongrUpdaterReturnCode.Error, Run("--hide"));

			// An entry path of "../outside.txt" would land in temp, outside the install folder.
			List("Deployment:1\nUrl:http://127.0.0.1:" + port + "/@.dat\n" + Package("evil", "../outside.txt", "x") + "\n---\n");
			Assert.Equal(SongrUpdaterReturnCode.Error, Run("--hide"));
			Assert.False(File.Exists(Path.Combine(temp, "outside.txt")));
		}

		[Fact]
		public void OneUpdaterAtATime()
		{
			Sample();
			// With --ignore the run exits with 0 before fetching anything.
			Assert.Equal(0, (int)Run("--hide --ignore"));
			Assert.False(Directory.Exists(Path.Combine(app, "packages")));

			var first = Start("--hide --askconfirmation");
			// Answering null only waits for the dialog, which shows the first updater is running
			// before the next runs start.
			Answer(null);
			Assert.Equal(SongrUpdaterReturnCode.StrongerInstanceAlreadyRunning, Run("--hide"));
			Assert.Equal(SongrUpdaterReturnCode.Installed, Run("--hide --launch"));
			// The first updater is expected to exit within 10 seconds without ever being answered.
			Assert.True(first.WaitForExit(10000));
		}

		// Two packages: core with sub/file.txt, main with the Songr.exe stand-in; published with their list.
		void Sample()
		{
			Directory.CreateDirectory(Path.Combine(deploy, "core/sub"));
			File.WriteAllText(Path.Combine(deploy, "core/sub/file.txt"), "hello");
			Directory.CreateDirectory(Path.Combine(deploy, "main"));
			File.Copy(Path.Combine(Root, "stubs/Songr/bin/Songr.exe"), Path.Combine(deploy, "main/Songr.exe"));
			DeploymentServer.Publish(deploy, port);
		}

		// Writes the package NAME.dat holding one file and returns its list line without a server list.
		string Package(string name, string path, string text)
		{
			var data = DeploymentServer.Pack(new[] { new KeyValuePair<string, byte[]>(path, Encoding.UTF8.GetBytes(text)) });
			File.WriteAllBytes(Path.Combine(deploy, name + ".dat"), data);
			return name + "=" + data.Length + "=";
		}

		void List(string text) => File.WriteAllText(Path.Combine(deploy, "songr-deployment.txt"), text);

		Process Start(string args, string programFiles = null)
		{
			// UseShellExecute must be false for the Environment changes to apply.
			var info = new ProcessStartInfo("mono", Path.Combine(app, "SongrUpdater.exe") + " " + args) { UseShellExecute = false };
			info.Environment["HOME"] = home;
			// By default ProgramFiles points at a folder under temp that is never created, so app
			// is not inside it.
			info.Environment["ProgramFiles"] = programFiles ?? Path.Combine(temp, "ProgramFiles");
			// Removing these keeps the host's values from reaching the updater.
			info.Environment.Remove("ProgramFiles(x86)");
			info.Environment.Remove("XDG_DATA_HOME");
			var process = Process.Start(info);
			// Recorded so Dispose can kill it.
			started.Add(process);
			return process;
		}

		SongrUpdaterReturnCode Run(string args, string programFiles = null) => Wait(Start(args, programFiles));

		static SongrUpdaterReturnCode Wait(Process process)
		{
			Assert.True(process.WaitForExit(120000), "the updater did not exit");
			return (SongrUpdaterReturnCode)process.ExitCode;
		}

		// Waits for the updater's message box, then answers it with KEY (if any).
		static void Answer(string key)
		{
			// --sync blocks until a window named exactly Songr exists. The timeout caps this at 30
			// seconds, and its nonzero exit code then fails the assertion.
			Xdotool("search --sync --name ^Songr$");
			if (key != null) Xdotool("key " + key);
		}

		static void Xdotool(string args)
		{
			var info = new ProcessStartInfo("timeout", "30 xdotool " + args) { RedirectStandardOutput = true };
			using var process = Process.Start(info);
			// Draining stdout before WaitForExit keeps a full pipe from blocking xdotool.
			process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			Assert.Equal(0, process.ExitCode);
		}

		// Waits for the Songr.exe stand-in to have written its arguments.
		string Launched()
		{
			var path = Path.Combine(app, "launched.txt");
			for (var i = 0; i < 100 && !(File.Exists(path) && new FileInfo(path).Length > 0); i++) Thread.Sleep(100);
			return File.ReadAllText(path);
		}

		// Serves DATA once at http://127.0.0.1:PORT/, spread over SECONDS, each byte well within the updater's read timeout.
		static void Trickle(int port, byte[] data, int seconds)
		{
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(() =>
			{
				// Accepting one client and then stopping the listener serves exactly one request.
				using var client = listener.AcceptTcpClient();
				listener.Stop();
				var stream = client.GetStream();
				var request = new StreamReader(stream);
				// Reads header lines up to the blank line. At end of stream ReadLine returns null,
				// which also ends the loop.
				while (request.ReadLine() is { Length: > 0 }) { }
				stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n"));
				foreach (var b in data)
				{
					// Integer division gives the delay per byte, for example 65000 / 3000 = 21 ms.
					// For data over 65000 bytes the delay becomes 0.
					Thread.Sleep(seconds * 1000 / data.Length);
					stream.WriteByte(b);
				}
			}) { IsBackground = true }.Start();
		}

		static int FreePort()
		{
			// Port 0 makes the OS pick a free port, which is read and released.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		static string FindRoot(string dir) => Directory.Exists(Path.Combine(dir, "src/Updater")) ? dir : FindRoot(Path.GetDirectoryName(dir));
	}
}
