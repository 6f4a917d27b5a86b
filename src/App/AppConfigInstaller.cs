/*
 * Builds the application config by copying a "<exe>.config.default" file beside the entry assembly
 * over "<exe>.config" and then filling the "{ip}" and "{port}" placeholders in that copy. Install
 * calls Reset first and fills placeholders only if the copy succeeded. Before the copy, any
 * existing config is copied aside. Problems are reported through a false return value rather than
 * thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using BluBoxControlServer.Tools;

namespace BluBoxControlServer.App
{
	public static class AppConfigInstaller
	{
		/// <summary>
		/// For an entry assembly at C:\app\Server.exe this gives C:\app\Server.exe.config.default.
		/// </summary>
		private static string DefaultConfigFilePath
		{
			get
			{
				var assemblyLocation = Assembly.GetEntryAssembly().Location;
				var folder = Path.GetDirectoryName(assemblyLocation);
				var fileName = string.Format("{0}.config.default", Path.GetFileName(assemblyLocation));
				var path = Path.Combine(folder, fileName);

				return path;
			}
		}

		/// <summary>
		/// Same folder as the default file, e.g. C:\app\Server.exe.config.
		/// </summary>
		private static string ConfigFilePath
		{
			get
			{
				var fileName = string.Format("{0}.config", Path.GetFileName(Assembly.GetEntryAssembly().Location));
				var folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
				var path = Path.Combine(folder, fileName);

				return path;
			}
		}

		public static bool Install(int port, IPAddress ip)
		{
			return Reset() && ChangeDefaultValues(port, ip);
		}

		private static bool ChangeDefaultValues(int port, IPAddress ip)
		{
			if (!File.Exists(ConfigFilePath))
			{
				return false;
			}

			var isChanged = true;
			try
			{
				var content = new StringBuilder(File.ReadAllText(ConfigFilePath));
				// Because of the short-circuit, SetPort runs only when SetIP succeeded. The
				// content is written back at the next step either way, so a failed IP leaves
				// "{port}" unreplaced in the file.
				isChanged = SetIP(content, ip)
				            && SetPort(content, port);
				File.WriteAllText(ConfigFilePath, content.ToString());
			}
			catch (Exception e)
			{
				Log.Instance.ErrorException("Error during setting the default config.", e);

				return false;
			}

			return isChanged;
		}

		private static bool SetIP(StringBuilder fileContent, IPAddress ip)
		{
			if (ip == null)
			{
				Log.Instance.Info("No valid ip adress was found.");

				return false;
			}

			fileContent.Replace("{ip}", ip.ToString());

			return true;
		}

		private static bool SetPort(StringBuilder fileContent, int port)
		{
			// The check reflects only the connections and listeners open at install time.
			if (!IsPortFree(port))
			{
				Log.Instance.Info("The selected port are not free. Please select another one.");

				return false;
			}

			fileContent.Replace("{port}", port.ToString());

			return true;
		}

		private static bool IsPortFree(int portNumber)
		{
			var properties = IPGlobalProperties.GetIPGlobalProperties();
			var tcpConnInfoArray = properties.GetActiveTcpConnections();
			// A port counts as free when no active TCP connection uses it as its local port and
			// no listener is bound to it.
			return tcpConnInfoArray.All(information => information.LocalEndPoint.Port != portNumber)
				&& properties.GetActiveTcpListeners().All(endPoint => endPoint.Port != portNumber);
		}

		public static bool Reset()
		{
			try
			{
				if (File.Exists(ConfigFilePath))
				{
					// The backup name is the config path with a new GUID appended, so each reset
					// writes a separate backup.
					File.Copy(ConfigFilePath, ConfigFilePath + Guid.NewGuid(), true);
				}

				File.Copy(DefaultConfigFilePath, ConfigFilePath, true);
			}
			catch (Exception e)
			{
				Log.Instance.ErrorException("Error during override application config.", e);

				return false;
			}

			return true;
		}
	}
}
