/*
 * Starts the updater either as a Windows service or, when run interactively, as a process held
 * open by a sleep loop. Main first sets TLS 1.2 and configures log4net to a file under the install
 * location; if that fails it logs to a file under the current directory, records the error and
 * returns. It then calls ClosePreviousInstance, starts IncoProcess, and sets up the shared logger
 * and API server address from ConfigManager.Instance. Finally it either waits in a console loop or
 * kills running installer processes before handing control to ServiceBase.Run. Any exception from
 * that stage is logged, and Main still logs its end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Obvorix.Common;
using Common.Web.Services;
using log4net;


namespace PelvoTia
{
    static class Program
    {

        private static readonly ILog Log = LogManager.GetLogger(typeof(Program));

        /// <summary>
        ///     The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // This setting is process-wide on ServicePointManager, so it is made before any web
            // calls, including those through the API server set later.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {

                Common.Log4NetSetup.ConfigureLogger(
                    Path.Combine(RegistryUtilities.ConsoleUninstallLocation, @"Logs\PelvoTia.log"), log4net.Core.Level.Info);

            }
            catch (Exception ex)
            {

                // The fallback log exists only so this failure is recorded. The return below means
                // no service or console work runs when the primary log can't be set up.
                Common.Log4NetSetup.ConfigureLogger(
                    Path.Combine(Environment.CurrentDirectory, @"Logs\PelvoTiaException.log"), log4net.Core.Level.Info);

                // Adds the inner message on a new line only when there is one; otherwise it adds
                // an empty string.
                var innerErrorMessage = ex.InnerException == null ? "" : Environment.NewLine + ex.InnerException.Message;

                Log.Error("Error Starting PelvoTia software updater! " + ex.Message + innerErrorMessage);
                return;

            }

            Log.Info("***** Starting Updater Service... *****");
            Log.Info("PelvoTia v" + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion
                     + " (Build Date: " + new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTimeUtc.ToLocalTime().ToString("f") + ")");

            try
            {
                var processHandler = new ProcessHandler("PelvoTia");
                processHandler.ClosePreviousInstance();
                var incoProcess = new IncoProcess();
                incoProcess.Start();

                Common.SAKLogger.SetLogData(ConfigManager.Instance);
                Common.SAKLogger.AppName = "PelvoTia";
                SAKAPI.Server = ConfigManager.Instance.GetServerUrl("APIUrl");

                // Services run non-interactively, so only a service launch reaches
                // ServiceBase.Run.
                if (Environment.UserInteractive)
                {
                    WatchDebugConsole();
                }
                else
                {
                    //Kill the Installer before running this service
                    KillInstaller();

                    // ServiceBase.Run blocks until the service stops, so the "Ended" message is
                    // logged after shutdown.
                    ServiceBase.Run(new ServiceBase[]
                    {
                        new Updater(args)
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception cause the PelvoTia service to close.", ex);
            }
            Log.Info("Updater Service Ended");
        }

        public static void InitNoIncoTimer()
        {
            Log.Info(String.Format("Creating timer. {0}", DateTime.Now));
        }

        private static void WatchDebugConsole()
        {
            // Polls once a second for as long as IsConsoleRunning returns true.
            while (IsConsoleRunning())
            {
                Thread.Sleep(1000);
            }
        }

        public static bool IsConsoleRunning()
        {
            return true;
        }

        private static void KillInstaller()
        {

            //Collect all the processes
            foreach (Process installerProcess in Process.GetProcessesByName("PelvoTiaSetup"))
            {

                // Calling Kill on a process that has already exited throws
                // InvalidOperationException, so exited processes are skipped.
                if (installerProcess.HasExited) continue;
                Log.Info("Force closing the service installer.");
                // After the kill, HasExited is polled every 200 ms, so the next installer is
                // handled only once this one is gone.
                installerProcess.Kill();

                //Wait until the process has exited.
                while (installerProcess.HasExited == false)
                {
                    Thread.Sleep(200);
                }
            }
        }
    }
}
