/*
 * Runs the gateway script with dotnet from the repository root, on a port chosen when the fixture
 * is built. Construction blocks until the script prints a line containing "listening". Every line
 * it prints is kept and can be read through Printed. One instance is shared by a test class and is
 * killed, together with its child processes, when disposed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SmsClientConsole.Tests
{
    /// <summary>
    /// Starts the gateway stand-in (stubs/SmsGateway.cs) as the README does, on a free localhost
    /// port with its own account, and keeps the lines it prints.
    /// </summary>
    public sealed class GatewayFixture : IDisposable
    {
        public const string User = "tester";
        /// <summary>
        /// Holds &amp; and #, which are reserved in a URL query, so a send the gateway accepts
        /// means the program escaped it.
        /// </summary>
        public const string Password = "secret &#pw";

        private readonly Process _process;
        private readonly List<string> _lines = new();

        public int Port { get; } = FreePort();

        public GatewayFixture()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "SmsGateway.cs")))
            {
                // Trimming the trailing slash makes GetDirectoryName step up to the parent:
                // "/a/b/" alone would only become "/a/b", but "/a/b" becomes "/a".
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }

            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = root, RedirectStandardOutput = true };
            foreach (var arg in new[] { "run", "stubs/SmsGateway.cs", "--", Port.ToString(), User, Password })
            {
                start.ArgumentList.Add(arg);
            }

            var listening = new TaskCompletionSource();
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (_lines) _lines.Add(e.Data);
                if (e.Data.Contains("listening")) listening.TrySetResult();
            };
            _process.BeginOutputReadLine();
            // Three minutes leaves room for dotnet run to build the script before it starts
            // listening.
            if (!listening.Task.Wait(TimeSpan.FromMinutes(3)))
            {
                throw new TimeoutException("The gateway stand-in did not start");
            }
        }

        /// <summary>What the stand-in has printed so far, one line each.</summary>
        public string Printed
        {
            get { lock (_lines) return string.Join("\n", _lines); }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped again so that the
            // gateway, or nothing at all, can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _process.Kill(entireProcessTree: true);
            _process.Dispose();
        }
    }
}
