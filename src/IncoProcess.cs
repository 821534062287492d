/*
 * Runs an external helper on a schedule, but only while no Compass process is running. A timer
 * fires five seconds after Start and then every four hours. Each tick that finds no Compass
 * process copies the embedded Inco.zip resource to the data folder, extracts it, starts
 * Inco\IncoProcess.exe hidden, and blocks until it exits. The Exited handler deletes the extracted
 * files and signals the AutoResetEvent that releases the waiting timer thread. A monitor lock lets
 * only one tick do this work at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using log4net;
using Path = System.IO.Path;

namespace PelvoTia
{

    public class IncoProcess
    {
        private readonly ILog Log = LogManager.GetLogger(typeof(IncoProcess));
        Timer incoTimer;
        AutoResetEvent autoEvent = new AutoResetEvent(false);
        private int intervalMilliseconds = 14400000; // Four hours = 14,400,000 milliseconds
        private object lockObject = new object();

        private string incoZipDir = Path.GetFullPath(@"C:\Obvorix\Compass\Data\".Replace('\\', Path.DirectorySeparatorChar));
        private string incoZipFileName = "Inco.zip";
        private string incoPath;


        public IncoProcess()
        {

        }

        public void Start()
        {
            // The first tick comes after 5000 ms, then one every intervalMilliseconds.
            incoTimer = new Timer(RunNoInco, autoEvent, 5000, intervalMilliseconds);
        }

        private void RunNoInco(object stateInfo)
        {
            // TryEnter doesn't wait, so a tick that arrives while an earlier run holds the lock,
            // such as one still waiting for the helper to exit, only logs and returns.
            if (Monitor.TryEnter(lockObject))
            {
                try
                {
                    if (!IsConsoleRunning())
                    {
                        Log.Info("Starting noinco");
                        WriteNoInco();
                        ProcessStartInfo psi = new ProcessStartInfo();
                        psi.FileName = Path.Combine(incoZipDir,"Inco","IncoProcess.exe");
                        psi.UseShellExecute = false;
                        psi.CreateNoWindow = true;
                        psi.WindowStyle = ProcessWindowStyle.Hidden;

                        Process proc = new Process() { StartInfo = psi, EnableRaisingEvents = true };
                        proc.Exited += Proc_Exited;
                        proc.Start();

                        // Blocks this timer thread until Proc_Exited sets the event.
                        // EnableRaisingEvents was set before Start so that Exited gets raised.
                        autoEvent.WaitOne();
                        proc.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
                finally
                {
                    Monitor.Exit(lockObject);
                }
            }
            else
            {
                Log.Info("Noinco still running");
            }
        }

        private void Proc_Exited(object sender, EventArgs e)
        {
            Log.Info("Inco Process complete");
            RemoveNoInco();
            autoEvent.Set();
        }

        private void WriteNoInco()
        {
            // Earlier output is cleared first, because FileMode.CreateNew throws if Inco.zip
            // already exists and ExtractToDirectory throws if the files it extracts already exist.
            RemoveNoInco();

            Stream stream =
                Assembly.GetExecutingAssembly().
                         GetManifestResourceStream("PelvoTia." + incoZipFileName);
            if (stream.Length > 0)
            {
                incoPath = Path.Combine(incoZipDir, incoZipFileName);
                using (FileStream fs = new FileStream(incoPath,
                                                FileMode.CreateNew))
                {
                    // Copies the resource one byte at a time, stream.Length bytes in total.
                    for (int i = 0; i < stream.Length; i++)
                    {
                        fs.WriteByte((byte)stream.ReadByte());

                    }
                }

                ZipFile.ExtractToDirectory(incoPath, incoZipDir);
                Log.Info("Wrote " + incoPath);
            }
        }

        private void RemoveNoInco()
        {
            string incoDir = Path.Combine(incoZipDir, "Inco");
            Log.Info("Deleting incoDir at " + incoDir);
            if (Directory.Exists(incoDir))
            {
                Directory.Delete(incoDir, true);
            }


            string filePath = Path.Combine(incoZipDir, incoZipFileName);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        /// <summary>
        /// Is Console running
        /// </summary>
        private bool IsConsoleRunning()
        {
            // GetProcessesByName takes the name without the .exe extension, so this matches
            // Compass.exe.
            if (Process.GetProcessesByName("Compass").Length == 0)
            {
                return false;
            }
            else
            {
                return true;
            }

        }
    }
}
