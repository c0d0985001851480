/*
 * Starts CameraStandIn.exe under mono with the given address and options, then polls TCP port 80
 * on that address until a connection succeeds, so the test begins only once the server accepts
 * connections. Dispose kills the process and waits for it to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace SDCardView.Tests
{
    /// <summary>
    /// Runs the camera stand-in (stubs/CameraStandIn) on a loopback address for one test and ends
    /// it afterwards.
    /// </summary>
    sealed class StandInCamera : IDisposable
    {
        private readonly Process process;
        public readonly string Address;

        public StandInCamera(string address, string options)
        {
            Address = address;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CameraStandIn.exe");
            // The exe path is quoted so spaces in the base directory survive; options are passed
            // unquoted and may hold several arguments.
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} {2}", exe, address, options));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            process = Process.Start(info);
            // Reading redirected output asynchronously and discarding it keeps the pipe drained,
            // so the child cannot stall on a full output buffer.
            process.OutputDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            for (int tries = 0; ; ++tries)
            {
                try
                {
                    using (TcpClient client = new TcpClient(address, 80))
                    {
                        // Any accepted connection counts as ready; the probe connection is closed
                        // at once.
                        return;
                    }
                }
                catch (SocketException)
                {
                    // Fails after 301 refused attempts (about 30 seconds of sleeps) or as soon as
                    // the process has died.
                    if (tries == 300 || process.HasExited)
                    {
                        throw new Exception("The camera stand-in did not start on " + address);
                    }
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
