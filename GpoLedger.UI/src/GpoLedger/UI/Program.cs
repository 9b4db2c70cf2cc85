/*
 * Starts the desktop UI at most once per session and sets up daily file logging, which it skips on
 * I/O or access errors. It then sends UI-thread and other unhandled exceptions to the log,
 * initializes theming and licensing, runs the main form until it closes, and flushes the log.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using GpoLedger.Core.Config;
using GpoLedger.Core.Engine;
using GpoLedger.Core.Licensing;
using GpoLedger.Core.Logging;
using Serilog;
using SOLMEVIO.Tools.WinFormsKit;

namespace GpoLedger.UI;

internal static class Program
{
    [STAThread]
    private static int Main()
    {
        // The Local\ prefix limits the mutex to the current session, so a second launch there
        // returns 0 at once. The using keeps the first instance's mutex held until Main returns.
        using var singleInstance = new Mutex(true, @"Local\GpoLedger_UI", out var createdNew);
        if (!createdNew)
        {
            return 0;
        }

        try
        {
            Paths.EnsureAll();
            // Writes through an async sink and keeps 14 daily files, each capped at 1024^3 bytes
            // (1 GiB).
            Log.Logger = new LoggerConfiguration().MinimumLevel.Information()
                .WriteTo.Async(a => a.File(Path.Combine(Paths.LogDir, "GpoLedger-.log"),
                    rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14,
                    fileSizeLimitBytes: 1024 * 1024 * 1024))
                .AddAutoTicket("GpoLedger", AppInfo.Version)
                .CreateLogger();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // no log is better than no app
        }

        ApplicationConfiguration.Initialize();
        // CatchException sends UI-thread exceptions to the ThreadException handler below instead
        // of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            Log.Error(e.Exception, "UI.ThreadException");
            MessageBox.Show("Something went wrong and was reported to SOLMEVIO: " + e.Exception.Message,
                "GpoLedger", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        // This event gives no chance to recover, so it flushes the async sink while it can.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                Log.Fatal(ex, "UI.UnhandledException");
            }

            Log.CloseAndFlush();
        };

        ThemeManager.Initialize(UiSettingsStore.PathFor("GpoLedger"));
        AppLicense.Initialize();

        Application.Run(new MainForm());
        Log.CloseAndFlush();
        return 0;
    }
}
