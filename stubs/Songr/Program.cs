// Stand-in for the main program that the updater starts as Songr.exe (Form1.MaybeLaunch):
// it writes the arguments it got into launched.txt beside itself and exits.
using System;
using System.IO;

static class Program
{
	static void Main(string[] args)
	{
		File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launched.txt"), string.Join(" ", args));
	}
}
