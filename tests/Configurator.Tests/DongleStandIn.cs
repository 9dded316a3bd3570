using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Configurator.Tests
{
    /// <summary>
    /// Runs stubs/DongleStandIn behind socat on a virtual serial port, with the display PIN given.
    /// </summary>
    sealed class DongleStandIn : IDisposable
    {
        public const string Port = "/dev/ttyUSB9";
        private readonly Process socat;
        private readonly StringBuilder log = new StringBuilder();

        public DongleStandIn(int displayPin)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DongleStandIn.exe");
            ProcessStartInfo start = new ProcessStartInfo("socat",
                String.Format("pty,raw,echo=0,link={0} \"EXEC:mono {1} {2}\"", Port, exe, displayPin));
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            // The test host's preload is for Mono's SerialPort only.
            start.EnvironmentVariables.Remove("LD_PRELOAD");
            socat = Process.Start(start);
            socat.ErrorDataReceived += (sender, e) => { lock (log) { log.AppendLine(e.Data); } };
            socat.BeginErrorReadLine();
            for (int wait = 0; !File.Exists(Port) && wait < 100; wait++)
            {
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// What the stand-in logged: the lines it received and what the display applied.
        /// </summary>
        public string Log
        {
            get { lock (log) { return log.ToString(); } }
        }

        public void Dispose()
        {
            if (!socat.HasExited)
            {
                // socat removes its link only when it is asked to stop.
                Process.Start("kill", socat.Id.ToString()).WaitForExit();
                socat.WaitForExit(5000);
            }
        }
    }
}
