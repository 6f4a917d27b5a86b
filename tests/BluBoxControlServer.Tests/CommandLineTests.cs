/*
 * Runs the built bbcs.exe as a child process under mono, inside a throwaway copy of the test
 * output folder. Each test then checks what the program printed, the config file it rewrote, the
 * backup files beside that config and the settings rows in settings.db. The constructor copies
 * every output file except .db and .log files, so each test starts with the shipped config and no
 * stored settings, and Dispose deletes the whole folder. The password test must run /install
 * before /pwreset.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace BluBoxControlServer.Tests
{
	/// <summary>
	/// Runs the built program under mono with its arguments, in a copy of its output folder.
	/// </summary>
	public class CommandLineTests : System.IDisposable
	{
		private readonly string _folder = TestSupport.NewFolder();

		public CommandLineTests()
		{
			// Database and log files are left out so that a test never inherits stored settings or
			// log output from the runner's folder.
			foreach (var file in Directory.GetFiles(System.AppDomain.CurrentDomain.BaseDirectory).Where(file => !file.EndsWith(".db") && !file.EndsWith(".log")))
			{
				File.Copy(file, Path.Combine(_folder, Path.GetFileName(file)));
			}
		}

		public void Dispose()
		{
			Directory.Delete(_folder, true);
		}

		private string config
		{
			get { return File.ReadAllText(Path.Combine(_folder, "bbcs.exe.config")); }
		}

		private string run(string arguments)
		{
			// The working directory is the copied folder, so the program reads and rewrites the
			// config found there. Standard output is read to the end before WaitForExit, because
			// waiting first can block once the child fills the redirected pipe.
			using (var process = Process.Start(new ProcessStartInfo("mono", "bbcs.exe " + arguments) { WorkingDirectory = _folder, UseShellExecute = false, RedirectStandardOutput = true }))
			{
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		/// <summary>
		/// Reads one serversettings attribute by its numeric name. The install test shows that 1
		/// holds the login name and 2 holds the password.
		/// </summary>
		private string setting(int name)
		{
			return TestSupport.Query(Path.Combine(_folder, "settings.db"), "SELECT Value FROM Attributes WHERE Name = @p0 AND ObjectID = 'serversettings'", name);
		}

		private string[] backups
		{
			// A backup is any file named bbcs.exe.config with a suffix. The config itself and
			// files ending in .default are excluded.
			get { return Directory.GetFiles(_folder, "bbcs.exe.config*").Where(file => !file.EndsWith(".config") && !file.EndsWith(".default")).ToArray(); }
		}

		[Fact]
		public void Install_WritesTheConfigFromTheTemplate_BacksUpTheOldOne_AndStoresTheLogin()
		{
			var oldConfig = config;

			run("/install /ip:127.0.0.1 /port:8741 /username:operator /password:secret");

			Assert.Contains("<endpoint address=\"http://127.0.0.1:8741/BluBoxControlServer/\"", config);
			Assert.Contains("<add key=\"IsInTestMode\" value=\"false\" />", config);
			// The one backup must hold the config as it was before the run, and Single also
			// requires that exactly one backup was made.
			Assert.Equal(oldConfig, File.ReadAllText(backups.Single()));
			Assert.Equal("operator", setting(1));
			Assert.Equal("secret", setting(2));
		}

		[Fact]
		public void Install_WithoutIP_AbortsAndWritesNothing()
		{
			var oldConfig = config;

			var output = run("/install /port:8741");

			// A missing IP must change nothing: the config stays equal, no backup appears and the
			// login-name row stays empty.
			Assert.Contains("No IP address was set.", output);
			Assert.Equal(oldConfig, config);
			Assert.Empty(backups);
			Assert.Equal("", setting(1));
		}

		[Fact]
		public void Install_WithThePortInUse_Aborts()
		{
			// Port 0 lets the system choose a free port. Keeping the listener open keeps that port
			// busy while the program tries to use it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				var output = run("/install /ip:127.0.0.1 /port:" + ((IPEndPoint)listener.LocalEndpoint).Port);

				Assert.Contains("Installation abort [2].", output);
				// The config still holds the literal {port}, which shows the install stopped
				// before the file was rewritten.
				Assert.Contains("http://127.0.0.1:{port}/BluBoxControlServer/", config);
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public void PasswordReset_AfterInstall_StoresTheNewPassword()
		{
			// A free port is used so that this install is not aborted the way the port-in-use test
			// is.
			run("/install /ip:127.0.0.1 /port:" + TestSupport.FreePort());
			run("/pwreset:NEW");

			Assert.Equal("NEW", setting(2));
		}
	}
}
