/*
 * Registers the program as an automatically starting Windows service running as LocalSystem. The
 * installer tooling finds this class through RunInstaller(true).
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace BluBoxControlServer.App
{
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private readonly ServiceInstaller _serviceInstaller = new ServiceInstaller();
		private readonly ServiceProcessInstaller _processInstaller = new ServiceProcessInstaller();

		public ProjectInstaller()
		{
			_processInstaller.Account = ServiceAccount.LocalSystem;
			_serviceInstaller.StartType = ServiceStartMode.Automatic;
			// Matches the ServiceName set in the Service constructor.
			_serviceInstaller.ServiceName = "BluBoxControlServer";
			_serviceInstaller.Description = "Service for communicating with the ZALVATRA BluBox and BluCard.";
			_serviceInstaller.DisplayName = "ZALVATRA BluBox Control service";

			Installers.Add(_serviceInstaller);
			Installers.Add(_processInstaller);
		}
	}
}
