/*
 * Runs either one administrative command or the server itself. Main checks the arguments in a
 * fixed order: /install, /uninstall, /start, /stop, then any argument containing "pwreset". The
 * first match runs alone and returns 0, and any exception from it returns -1. With no match, the
 * IsInTestMode setting chooses between a console run, in which a Processor polls a lock-guarded
 * cancel flag set by Ctrl+C, and a Windows service run. Install and password reset parse their own
 * options with the Plossum parser and then write through the settings controllers.
 */
using BluBoxControlServer.Business;
using BluBoxControlServer.Tools;
using BluBoxControlServer.Tools.SQLLite;
using Plossum.CommandLine;
using System;
using System.Configuration;
using System.Configuration.Install;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;

namespace BluBoxControlServer.App
{
    internal class Program
    {
        /// <summary>
        /// Read again on every access. A missing or unparseable value such as "yes" yields false,
        /// so the default is service mode.
        /// </summary>
        public static bool IsTestSystem
        {
            get
            {
                if (bool.TryParse(ConfigurationManager.AppSettings["IsInTestMode"], out bool isTestSystem))
                {
                    return isTestSystem;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// ServiceBase.Run blocks until the service stops. Any exception is logged and swallowed,
        /// so Main still returns 0.
        /// </summary>
        private static void runAsService()
        {
            Log.Instance.Info("Starting service version of BluBoxControlServer.");
            try
            {
                Log.Instance.Info("Program version is {0}.", Assembly.GetEntryAssembly().GetName().Version);

                var ServicesToRun = new ServiceBase[]
                {
                        new Service()
                };
                ServiceBase.Run(ServicesToRun);
            }
            catch (Exception exp)
            {
                Log.Instance.ErrorException("Error while processing.", exp);
            }
            finally
            {
                Log.Instance.Info("Finished service version of BluBoxControlServer.");
            }
        }

        private static int Main(string[] args)
        {
            // This handler only logs. It does not stop the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += delegate (object sender, UnhandledExceptionEventArgs e)
            {
                Exception exp = (Exception)e.ExceptionObject;
                Log.Instance.ErrorException("Unhandled app domain exception.", exp);
            };

            try
            {
                // Matching is exact and case-sensitive, so "/INSTALL" falls through. SQLite is
                // initialized before installService writes the global settings.
                if (args.Any(item => item == "/install"))
                {
                    SQLiteControllerBase.Initialize();
                    installService();
                    return 0;
                }
                if (args.Any(item => item == "/uninstall"))
                {
                    UninstallService();
                    return 0;
                }
                if (args.Any(item => item == "/start"))
                {
                    Log.Instance.Info("Start service");
                    // The name must match the installed service name. Start is called only from
                    // Stopped, so pending or paused states are left alone, and the call does not
                    // wait for the service to run.
                    ServiceController sc = new ServiceController("BluBoxControlServer");
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        sc.Start();
                    }
                    return 0;
                }
                if (args.Any(item => item == "/stop"))
                {
                    Log.Instance.Info("Stop service");
                    ServiceController sc = new ServiceController("BluBoxControlServer");
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                    }
                    return 0;
                }
                // Uses a substring test rather than equality, so "/pwreset:newpw" matches.
                if (args.Any(item => item.Contains("pwreset")))
                {
                    resetPasswort();
                    return 0;
                }
            }
            catch (Exception exp)
            {
                Log.Instance.ErrorException("Error while processing command line arguments.", exp);
                return -1;
            }
            finally
            {
                // Runs on every path, including the early returns, so this line is logged even
                // when no switch was given.
                Log.Instance.Info("Finished processing command line arguments.");
            }

            // Reached only when no switch matched and no exception occurred.
            if (IsTestSystem)
            {
                runAsConsoleApplication();
            }
            else
            {
                runAsService();
            }
            return 0;
        }

        /// <summary>
        /// On parse errors each message is logged and nothing is stored. Otherwise PWReset is saved
        /// as the global BluBoxControlPassword attribute.
        /// </summary>
        static void resetPasswort()
        {
            PasswordResetOptions cmdLineOptions = new PasswordResetOptions();
            CommandLineParser parser = new CommandLineParser(cmdLineOptions);

            // Parse is called without the args array that Main received.
            parser.Parse();

            if (parser.HasErrors)
            {
                Log.Instance.Error("Error during command line parsing when reset the password.");
                foreach (var error in parser.Errors)
                {
                    Log.Instance.Error(error.Message);
                }
            }
            else
            {
                Log.Instance.Info("Successfully parsed the command line.");

                AttributeController.Save(AttributeName.BluBoxControlPassword, cmdLineOptions.PWReset, "serversettings", AttributeObjectType.GlobalSetting);
                Log.Instance.Info("Password has been successfully changed.");
            }
        }

        private static void UninstallService()
        {
            Log.Instance.Info("Uninstalling the service...");

            // The "/u" flag makes InstallHelper uninstall the installers in this executable.
            ManagedInstallerClass.InstallHelper(
                new[]
                {
                    "/u",
                    Assembly.GetExecutingAssembly().Location
                }
            );
            Log.Instance.Info("Finished uninstalling the service.");
        }

        /// <summary>
        /// The steps run in order: parse, fill defaults, store credentials, write the app config,
        /// then register the service. Each failure logs and returns early without throwing.
        /// </summary>
        private static void installService()
        {
            Log.Instance.Info("Installing the service...");

            InstallOptions cmdLineOptions = new InstallOptions();
            CommandLineParser parser = new CommandLineParser(cmdLineOptions);

            parser.Parse();

            if (parser.HasErrors)
            {
                Log.Instance.Error("Error during command line parsing when installing as a service.");
                foreach (var error in parser.Errors)
                {
                    Log.Instance.Error(error.Message);
                }
            }
            else
            {
                Log.Instance.Info("Successfully parsed the command line.");
                if (!checkAndSetDefaultValues(cmdLineOptions))
                {
                    Log.Instance.Error("Installation abort [1].");
                    return;
                }
                else
                {
                    // The credentials are stored before AppConfigInstaller runs. If that step
                    // fails, these values stay saved.
                    GlobalSettingsController.BluBoxControlSamName = cmdLineOptions.SamName;
                    GlobalSettingsController.BluBoxControlPassword = cmdLineOptions.Password;
                    // An unparseable IP or port throws FormatException, and a port beyond int
                    // range throws OverflowException. Either propagates to Main's catch, which
                    // returns -1.
                    IPAddress ip = IPAddress.Parse(cmdLineOptions.IP);
                    if (!AppConfigInstaller.Install(Convert.ToInt32(cmdLineOptions.Port), ip))
                    {
                        Log.Instance.Error("Installation abort [2].");
                        return;
                    }
                    else
                    {
                        ManagedInstallerClass.InstallHelper(
                            new[]
                            {
                                Assembly.GetExecutingAssembly().Location
                            }
                        );

                        Log.Instance.Info("Finished installing the service.");

                        Console.WriteLine();
                        Console.WriteLine("-----------------------------------------------------------------");
                        Console.WriteLine("---------------------Service config values-----------------------");
                        Console.WriteLine("-----------------------------------------------------------------");
                        Console.WriteLine("  Used user name: {0}", cmdLineOptions.SamName);
                        // Only the length is printed, so the password itself never reaches the
                        // console.
                        Console.WriteLine("  Used password with length: {0}", cmdLineOptions.Password.Length);
                        Console.WriteLine("  Used IP: {0}", cmdLineOptions.IP);
                        Console.WriteLine("  Used port: {0}", cmdLineOptions.Port);
                        Console.WriteLine("-----------------------------------------------------------------");
                        Console.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// Check if the values are set.
        /// </summary>
        /// <returns>If no IP address is set return false.</returns>
        private static bool checkAndSetDefaultValues(InstallOptions installOptions)
        {
            if (string.IsNullOrEmpty(installOptions.SamName))
            {
                installOptions.SamName = "admin";
            }
            if (string.IsNullOrEmpty(installOptions.Password))
            {
                installOptions.Password = "password";
            }
            if (string.IsNullOrEmpty(installOptions.Port))
            {
                installOptions.Port = "8732";
            }
            // IP has no default, so installation stops here. Its format is checked later, by
            // IPAddress.Parse.
            if (string.IsNullOrEmpty(installOptions.IP))
            {
                Log.Instance.Info("No IP address was set. Please use the option IP. Example: bbcs /install /ip: 127.0.0.1");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs this application as a console application.
        /// </summary>
        static void runAsConsoleApplication()
        {
            Log.Instance.Info("Starting console version of BluBoxControlServer.");
            try
            {
                Log.Instance.Info("Program version is {0}.", Assembly.GetEntryAssembly().GetName().Version);

                // CancelKeyPress fires on a separate thread. Setting e.Cancel keeps the process
                // alive so the Processor can notice wantCancel and finish on its own.
                Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
                {
                    Log.Instance.Info("Received console CANCEL key request.");
                    e.Cancel = true;
                    wantCancel = true;
                };

                Processor processor = new Processor();
                // The delegate reads wantCancel each time Processor invokes it, so a later Ctrl+C
                // is seen.
                processor.Process(false, delegate() { return wantCancel; });

                Log.Instance.Info("Finished processing.");
            }
            catch (Exception exp)
            {
                Log.Instance.ErrorException("Error while processing.", exp);
            }
            finally
            {
                Log.Instance.Info("Finished console version of BluBoxControlServer.");
            }
        }

        /// <summary>
        /// The lock guards _wantCancel, which the Ctrl+C handler thread writes and the processing
        /// code reads.
        /// </summary>
        private static readonly Object ThisLock = new Object();
        private static bool _wantCancel;
        static bool wantCancel
        {
            get
            {
                lock (ThisLock)
                {
                    return _wantCancel;
                }
            }
            set
            {
                lock (ThisLock)
                {
                    _wantCancel = value;
                }
            }
        }

        /// <summary>
        /// Windows-style options such as /ip:127.0.0.1. The ip option needs an explicit value, and
        /// a bare /install takes "admin" as its value. Empty username, password and port are filled
        /// by checkAndSetDefaultValues.
        /// </summary>
        [CommandLineOptionGroupAttribute("install", Name = "install", RequireExplicitAssignment = true)]
        [CommandLineManager(EnabledOptionStyles = OptionStyles.Windows)]
        class InstallOptions
        {
            [CommandLineOption(Name = "install", GroupId = "install", Description = "The install command",
            DefaultAssignmentValue = "admin")]
            public string Install { get; private set; }

            [CommandLineOption(Name = "ip", GroupId = "install", Description = "The IP used by the service.",
            RequireExplicitAssignment = true)]
            public string IP { get; set; }

            [CommandLineOption(Name = "username", GroupId = "install", Description = "The user name for the client login. (default: admin)")]
            public string SamName { get; set; }

            [CommandLineOption(Name = "password", GroupId = "install", Description = "The password for the client login. (default: password)")]
            public string Password { get; set; }

            [CommandLineOption(Name = "port", GroupId = "install", Description = "The port used by the service. (default: 8732)")]
            public string Port { get; set; }
        }

        /// <summary>
        /// Carries the single /pwreset option. Its value becomes the new stored password.
        /// </summary>
        [CommandLineOptionGroupAttribute("passwortreset", Name = "passwortreset", RequireExplicitAssignment = true)]
        [CommandLineManager(EnabledOptionStyles = OptionStyles.Windows)]
        class PasswordResetOptions
        {
            [CommandLineOption(Name = "pwreset", GroupId = "passwortreset", Description = "The passwort reset command")]
            public string PWReset { get; private set; }
        }
    }
}
