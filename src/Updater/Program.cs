using System;
using System.Windows.Forms;
using Songr.Core.ApplicationServices;
using System.Diagnostics;
using System.Linq;

namespace Songr.Updater
{
	static class Program
	{
		public static string[] Args;

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			// Arguments after --launch belong to Songr. The updater keeps everything up to and
			// including --launch so the flag is still seen later.
			var idx = Array.IndexOf(args, "--launch");
			if (idx != -1)
			{
				var updaterArgs = new string[idx + 1];
				for (var i = 0; i < updaterArgs.Length; i++)
				{
					updaterArgs[i] = args[i];
				}
				args = updaterArgs;
			}

			Program.Args = args;

			// --ignore returns at once with exit code 0.
			if (Array.IndexOf(Args, "--ignore") != -1) return;

			var processes = Process.GetProcesses();
			var currentId = Process.GetCurrentProcess().Id;
			foreach (var proc in processes)
			{
				// With --launch, other updaters are killed and this one continues; otherwise this
				// one exits and leaves the other running.
				if (proc.Id != currentId && IsProgram(proc, "SongrUpdater"))
				{
					if (Array.IndexOf(Args, "--launch") != -1)
					{
						//Close previous updaters if we have to launch Songr
						try
						{
							proc.Kill();
						}
						catch
						{
						}
					}
					else
					{
						Exit(SongrUpdaterReturnCode.StrongerInstanceAlreadyRunning);
					}
				}
			}


			var f = new Form1();
			f.CreateControl();
			// Reading Handle creates the window handle, which Invoke from worker threads needs
			// even when the form is never shown (--hide).
			IntPtr h = f.Handle;

			if (Array.IndexOf(Args, "--hide") == -1)
				f.Show();
			else
				f.Start();


			// No main form is passed, so closing a form does not end the loop; the run ends
			// through Program.Exit.
			Application.Run();
		}

		// Windows names a process after its exe; Mono names every managed process after its runtime (mono-sgen),
		// where the program's exe shows among the modules.
		internal static bool IsProgram(Process proc, string name)
		{
			try
			{
				return proc.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase)
					|| proc.ProcessName.StartsWith("mono", StringComparison.Ordinal)
					&& proc.Modules.Cast<ProcessModule>().Any(m => m.ModuleName.Equals(name + ".exe", StringComparison.OrdinalIgnoreCase));
			}
			catch (Exception)
			{
				return false;
			}
		}

		internal static void Exit(SongrUpdaterReturnCode code)
		{
			// The enum value becomes the process exit code.
			Environment.Exit((int)code);
		}
	}
}
