// Stand-in for the deployment server behind Form1.LookupUrls. Given a port and a folder, it packs each
// subfolder into <name>.dat, writes songr-deployment.txt and serves the folder at http://127.0.0.1:PORT/
// until stopped. The formats are those that Form1.Start and Form1.StartPackageDownload read.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Songr.Stubs
{
	public static class DeploymentServer
	{
		static void Main(string[] args)
		{
			var port = int.Parse(args[0]);
			Publish(args[1], port);
			Serve(args[1], port);
			Console.WriteLine("Serving " + args[1] + " at http://127.0.0.1:" + port + "/songr-deployment.txt");
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>Packs each subfolder of <paramref name="folder"/> and writes the deployment list for them.</summary>
		public static void Publish(string folder, int port)
		{
			var list = new StringBuilder("Deployment:" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "\n");
			list.Append("Url:http://127.0.0.1:" + port + "/@.dat\n");
			foreach (var dir in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
			{
				var entries = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f =>
					new KeyValuePair<string, byte[]>(Path.GetRelativePath(dir, f).Replace(Path.DirectorySeparatorChar, '/'), File.ReadAllBytes(f)));
				var data = Pack(entries);
				var name = Path.GetFileName(dir);
				File.WriteAllBytes(Path.Combine(folder, name + ".dat"), data);
				list.Append(name + "=" + data.Length + "=\n");
			}
			list.Append("---\n");
			File.WriteAllText(Path.Combine(folder, "songr-deployment.txt"), list.ToString());
		}

		/// <summary>A package: '-' and three header bytes, then a GZip stream of (1, path, length, bytes) entries ended by 0.</summary>
		public static byte[] Pack(IEnumerable<KeyValuePair<string, byte[]>> entries)
		{
			var output = new MemoryStream();
			output.Write(new[] { (byte)'-', (byte)'1', (byte)'0', (byte)'0' });
			using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
			using (var writer = new BinaryWriter(gzip))
			{
				foreach (var entry in entries)
				{
					writer.Write(1);
					writer.Write(entry.Key);
					writer.Write((long)entry.Value.Length);
					writer.Write(entry.Value);
				}
				writer.Write(0);
			}
			return output.ToArray();
		}

		/// <summary>Serves the files of <paramref name="folder"/> at http://127.0.0.1:PORT/ until the listener is stopped.</summary>
		public static HttpListener Serve(string folder, int port)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext context;
					try { context = listener.GetContext(); }
					catch (Exception) { return; }
					var path = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
					using (var response = context.Response)
					{
						if (!File.Exists(path))
						{
							response.StatusCode = 404;
							continue;
						}
						var bytes = File.ReadAllBytes(path);
						response.ContentLength64 = bytes.Length;
						response.OutputStream.Write(bytes);
					}
				}
			}) { IsBackground = true }.Start();
			return listener;
		}
	}
}
