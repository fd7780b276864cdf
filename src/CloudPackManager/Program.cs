/*
 * Starts the desktop program. It prepares the working directory and log file, records the
 * command-line switches in Assistant's static flags, then runs the Avalonia app with the classic
 * desktop lifetime. Any exception escaping the app is written to the log and rethrown, and the
 * finally block closes the log file on both normal and failing exits.
 */
using System;
using Avalonia;
using Avalonia.ReactiveUI;

namespace CloudPackManager
{
    public class Program
    {
        /// <summary>
        /// Arguments: --from-bh (launched by the host: App opens WindowMain), --auto-launch (started
        /// automatically), --store [SKU] (open the Store page, selecting the pack with that SKU).
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Assistant.CreateWorkingDirectory();
            Assistant.InitLogFile();
            // Flags are set before the app is built, so App and its windows find them already in
            // place when they start.
            ReadArguments(args);
            try
            {
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            }
            catch (Exception e)
            {
                Assistant.LogToFile(e.ToString());
                throw;
            }
            finally
            {
                Assistant.CloseLogFile();
            }
        }

        public static void ReadArguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Switches match without regard to case, so --STORE works like --store. Arguments
                // that match no case are ignored.
                switch (args[i].ToLower())
                {
                    case "--from-bh":
                        Assistant.IsFromBH = true;
                        break;
                    case "--auto-launch":
                        Assistant.IsAutoLaunch = true;
                        break;
                    case "--store":
                        Assistant.IsStoreView = true;
                        // The next argument is taken as the SKU only when it exists and does not
                        // begin with --. For example, '--store --from-bh' sets both flags and
                        // leaves SelectedSKU unset. By contrast, '--store ABC' sets SelectedSKU to
                        // ABC exactly as typed and skips past it.
                        if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                            Assistant.SelectedSKU = args[++i];
                        break;
                }
            }
        }

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace()
                .UseReactiveUI();
    }
}
