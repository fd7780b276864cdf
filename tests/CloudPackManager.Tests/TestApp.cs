using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Net.Http;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using CloudPackManager;

[assembly: AvaloniaTestApplication(typeof(CloudPackManager.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CloudPackManager.Tests
{
    /// <summary>
    /// Starts the program's App on Avalonia's headless platform, with the stand-ins from stubs/
    /// as its servers and a fresh working folder, the way stubs/start.sh points a real run at them.
    /// </summary>
    public static class TestApp
    {
        /// <summary>CPM_TEST_PORT moves the stand-ins, so that two checkouts can run their tests at once (with TMPDIR set apart too, for the pipe).</summary>
        static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("CPM_TEST_PORT") ?? "5180");
        public static readonly string BaseUrl = "http://127.0.0.1:" + Port;
        public static readonly int MailPort = Port - 2555;
        public static string Work, Data;
        static Process standIns;
        /// <summary>The desktop lifetime that Program's start gives App.</summary>
        public static ClassicDesktopStyleApplicationLifetime Desktop;

        public static AppBuilder BuildAvaloniaApp()
        {
            Work = Path.Combine(Path.GetTempPath(), "cpm-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(Path.Combine(Work, "config"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Work, "config"));
            Environment.SetEnvironmentVariable("CPM_CHECK_URL", BaseUrl + "/");
            Environment.SetEnvironmentVariable("CPM_PACKS_URL", BaseUrl + "/packs/");
            Environment.SetEnvironmentVariable("CPM_STORE_URL", BaseUrl + "/store");
            Environment.SetEnvironmentVariable("CPM_BILLING_URL", BaseUrl + "/billing");
            Environment.SetEnvironmentVariable("CPM_MAIL_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("CPM_MAIL_PORT", MailPort.ToString());
            StartStandIns();
            Assistant.CreateWorkingDirectory();
            Assistant.InitLogFile();
            var builder = AppBuilder.Configure<App>()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions())
                .UseReactiveUI();
            // As StartWithClassicDesktopLifetime does, the builder hands App a desktop lifetime.
            var lifetime = typeof(AppBuilder).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .First(f => f.FieldType == typeof(IApplicationLifetime));
            return builder.AfterPlatformServicesSetup(b => lifetime.SetValue(b, Desktop = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown }));
        }

        public static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "CloudPackManager.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        static void StartStandIns()
        {
            string dll = Path.Combine(RepoRoot(), "stubs", "StandIns", "bin", "Debug", "net10.0", "StandIns.dll");
            var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
            // The stand-ins' data files are copied, so that a test can change the news.
            Data = Path.Combine(Work, "data");
            Directory.CreateDirectory(Data);
            foreach (var f in Directory.GetFiles(Path.Combine(RepoRoot(), "stubs", "StandIns", "data")))
                File.Copy(f, Path.Combine(Data, Path.GetFileName(f)));
            foreach (var a in new[] { dll, "--urls", BaseUrl, "--work", Path.Combine(Work, "standins"), "--data", Data, "--smtp-port", MailPort.ToString(), "--parent-pid", Environment.ProcessId.ToString() })
                info.ArgumentList.Add(a);
            using var http = new HttpClient();
            try
            {
                http.GetAsync(BaseUrl + "/").Wait();
                throw new Exception("Something already answers on " + BaseUrl + "; set CPM_TEST_PORT");
            }
            catch (AggregateException) { }
            standIns = Process.Start(info);
            for (int i = 0; i < 300; i++)
            {
                try { if (http.GetAsync(BaseUrl + "/").Result.IsSuccessStatusCode) return; }
                catch { }
                Thread.Sleep(100);
            }
            throw new Exception("The stand-ins did not start");
        }

        /// <summary>Runs the UI thread's jobs until the condition holds, or fails after the timeout.</summary>
        public static void Until(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("condition not met");
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Starts the program's App again with these arguments, as Program.Main does; the headless
        /// session already ran App's start once while setting up, so it starts from scratch.
        /// </summary>
        public static IClassicDesktopStyleApplicationLifetime Start(params string[] args)
        {
            Assistant.IsFromBH = false;
            Program.ReadArguments(args);
            Desktop.MainWindow = null;
            Application.Current.OnFrameworkInitializationCompleted();
            return Desktop;
        }

        /// <summary>The lines the host stand-in received from the program.</summary>
        public static string[] HostLog() => Get("/host/log").Split('\n');

        /// <summary>How often the host stand-in received exactly this line.</summary>
        public static int Sent(string line) => HostLog().Count(l => l == line);

        /// <summary>Sends a line to the program as the host stand-in does.</summary>
        public static void HostSend(string line)
        {
            using var http = new HttpClient();
            http.PostAsync(BaseUrl + "/host/send", new StringContent(line)).Result.EnsureSuccessStatusCode();
        }

        /// <summary>Asks the stand-ins over HTTP, as a person with curl would.</summary>
        public static string Get(string path)
        {
            using var http = new HttpClient();
            return http.GetStringAsync(BaseUrl + path).Result;
        }
    }
}
