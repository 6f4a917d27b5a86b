// Stand-in for the web interface of a BluCard, which is a device. It answers the URLs that
// BluCardController calls on 127.0.0.1 from the files of one folder, read anew on each request:
// status.xml, sbl_data.xml, serial (the box's serial number) and spaunlogo_b.gif (the logo).
// Usage: BluCardStandIn.exe FOLDER PORT [PORT ...]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BluCardStandIn
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			var listener = new HttpListener();
			foreach (var port in args.Skip(1))
			{
				listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", int.Parse(port)));
			}
			listener.Start();
			Console.WriteLine("BluCard stand-in serves '{0}' on 127.0.0.1 ports {1}.", args[0], string.Join(", ", args.Skip(1)));
			while (true)
			{
				answer(listener.GetContext(), args[0]);
			}
		}

		private static void answer(HttpListenerContext context, string folder)
		{
			var query = context.Request.QueryString;
			var serialPath = Path.Combine(folder, "serial");
			var serial = File.Exists(serialPath) ? File.ReadAllText(serialPath).Trim() : string.Empty;
			byte[] body = null;

			if (context.Request.Url.AbsolutePath == "/cgi-bin/xload.cgi")
			{
				if (query["L"] != null)
				{
					body = readFile(folder, query["L"]);
				}
				else if (query["F"] == "serial")
				{
					body = Encoding.UTF8.GetBytes(serial);
				}
				else if (query["R"] != null)
				{
					body = Encoding.UTF8.GetBytes(query["R"] == serial && serial.Length > 0 ? "ok" : "wrong serial number");
				}
			}
			else if (context.Request.Url.AbsolutePath == "/bilder2/spaunlogo_b.gif")
			{
				body = readFile(folder, "spaunlogo_b.gif");
			}

			try
			{
				context.Response.StatusCode = body == null ? 404 : 200;
				body = body ?? Encoding.UTF8.GetBytes("Not found");
				context.Response.ContentLength64 = body.Length;
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
			catch (Exception e)
			{
				Console.WriteLine("Answer to {0} failed: {1}", context.Request.Url, e.Message);
			}
		}

		private static byte[] readFile(string folder, string name)
		{
			var path = Path.Combine(folder, Path.GetFileName(name));
			return File.Exists(path) ? File.ReadAllBytes(path) : null;
		}
	}
}
