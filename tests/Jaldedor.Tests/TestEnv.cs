/*
 * Supplies what every test shares: the app's own builder on the headless platform, and a per-test
 * settings store under a new XDG_CONFIG_HOME. It also starts one scan server, lazily, on a free
 * loopback port, and has helpers that pump the UI thread while a test waits. Tests run one at a
 * time because the store, the environment variable, the view-model singletons and the server are
 * all shared.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using ReactiveUI;
using Jaldedor.Services;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(Jaldedor.Tests.TestEnv))]

namespace Jaldedor.Tests
{
    /// <summary>
    /// The program's own app builder on the headless platform, a settings store per test in a
    /// temporary folder, and the scan-server stand-in on a free loopback port.
    /// </summary>
    public static class TestEnv
    {
        public static AppBuilder BuildAvaloniaApp() =>
            Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());

        /// <summary>
        /// Walks up from the build output to the first folder that holds "stubs"; that folder must
        /// exist somewhere above it.
        /// </summary>
        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }

        /// <summary>
        /// Uploads larger than this are refused by the stand-in.
        /// </summary>
        public const int MaxUpload = 200000;

        public static string ServerData { get; private set; }

        private static string _ServerPort;

        /// <summary>
        /// The first read starts the server and every later read reuses it, so all tests share one
        /// server and its data.
        /// </summary>
        public static string ServerPort => _ServerPort ??= StartServer();

        public static string FreePort()
        {
            // Port 0 lets the system pick a free port. Stopping at once leaves that port free,
            // which the tests use as an address that refuses connections.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port.ToString();
        }

        private static string StartServer()
        {
            string port = FreePort();
            ServerData = Directory.CreateTempSubdirectory("jaldedor-server-").FullName;
            // The script gets the same user and password that LoggedIn logs in with, and MaxUpload
            // as its upload limit.
            var process = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(Root, "stubs", "scan_server.py")}\" --port {port} --user admin --password secret --data \"{ServerData}\" --max-upload {MaxUpload}"));
            // Ends the server when the test run's process exits.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => process.Kill();
            var deadline = DateTime.Now.AddSeconds(10);
            // Polls every 100 ms for up to 10 seconds, and each probe is itself cut off after 5
            // seconds.
            while (!Task.Run(() => XcalscanClient.CheckConnection("127.0.0.1", port)).Result)
            {
                Assert.True(DateTime.Now < deadline, "scan server stand-in did not start");
                Thread.Sleep(100);
            }
            return port;
        }

        /// <summary>
        /// A new, empty settings store.
        /// </summary>
        public static void FreshStore()
        {
            // A new, empty folder on each call, so Init finds nothing saved.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("jaldedor-").FullName);
            DBService.Init();
        }

        /// <summary>
        /// A store that has passed the wizard: licence, the stand-in's address and a token.
        /// </summary>
        public static void LoggedIn()
        {
            FreshStore();
            DBService.Set(DBService.LICENSE_KEY, "true");
            DBService.Set(DBService.IP_KEY, "127.0.0.1");
            DBService.Set(DBService.PORT_KEY, ServerPort);
            // The token comes from a real login, so the tests reach the server as a logged-in
            // user.
            DBService.Set(DBService.TOKEN_KEY, Task.Run(() => XcalscanClient.Login("127.0.0.1", ServerPort, "admin", "secret")).Result);
        }

        /// <summary>
        /// Runs the UI thread's jobs until condition holds, for at most 20 seconds.
        /// </summary>
        public static void Until(Func<bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(20);
            while (true)
            {
                // The test blocks the UI thread, so work the view models post to it runs only when
                // pumped here; the condition is checked after each pump.
                Dispatcher.UIThread.RunJobs();
                if (condition())
                {
                    return;
                }
                Assert.True(DateTime.Now < deadline, "condition not met in time");
                Thread.Sleep(20);
            }
        }

        public static void Settle()
        {
            // About 100 ms of pumping, for work that queues further work.
            for (int i = 0; i < 10; i++)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Execute starts the command and may return before an async command has finished; follow
        /// it with Until where needed.
        /// </summary>
        public static void Run(IReactiveCommand command, object parameter = null) =>
            ((ICommand)command).Execute(parameter);

        public static bool CanRun(IReactiveCommand command)
        {
            // Pumps first so that can-execute changes posted to the UI thread are applied before
            // the check.
            Settle();
            return ((ICommand)command).CanExecute(null);
        }
    }
}
