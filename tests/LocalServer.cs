using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// A server process on a free loopback port (or the one given), ready once the port takes
    /// connections; Dispose kills it.
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        public int Port { get; }
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public LocalServer(string fileName, Func<int, string> arguments, int? port = null)
        {
            Port = port ?? FreePort();
            _process = new Process { StartInfo = new ProcessStartInfo(fileName, arguments(Port)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    using (var client = new TcpClient())
                        client.Connect(IPAddress.Loopback, Port);
                    return;
                }
                catch (SocketException) when (!_process.HasExited && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(100);
                }
                catch (SocketException)
                {
                    Dispose();
                    lock (_output) throw new InvalidOperationException(fileName + " did not listen on port " + Port + ":\n" + _output);
                }
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit(5000);
            }
            _process.Dispose();
        }
    }
}

namespace Tests
{
    internal static class MonoWebEncoder
    {
        // Under Mono the first HttpUtility call looks for a custom encoder in the web
        // configuration, which starts HttpRuntime and swaps ConfigurationManager over to
        // web.config, so the welsalor section of App.config then reads as null. Setting the
        // default encoder first skips that lookup.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseDefaultEncoder() => System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
