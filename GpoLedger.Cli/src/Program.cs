using GpoLedger.Cli;
using GpoLedger.Core.Config;
using GpoLedger.Core.Logging;
using Serilog;

try
{
    // Setup failures caught here only lose the log file; the command still runs.
    Paths.EnsureAll();
    // Each daily file is capped at 1 GiB and 14 files are kept.
    Log.Logger = new LoggerConfiguration().MinimumLevel.Information()
        .WriteTo.Async(a => a.File(Path.Combine(Paths.LogDir, "GpoLedger-cli-.log"),
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            fileSizeLimitBytes: 1024L * 1024 * 1024, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14))
        .AddAutoTicket("GpoLedger_Cli", AutoTicketLogging.CurrentVersion()).CreateLogger();
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
{
}
// Exit code 10 means the ledger found settings that changed without an approval (see CliApp.Usage),
// so a failure has to be a different number or a script that runs capture cannot tell them apart.
try { return await CliApp.RunAsync(args, Console.Out, Console.Error); }
catch (Exception ex)
{
    Log.Error(ex, "CLI.Command failed");
    Console.Error.WriteLine("GpoLedger stopped because of an unexpected error. It has been reported to SOLMEVIO.");
    // Same code as CliApp.Fail, so scripts see every failure as 2.
    return 2;
}
finally { Log.CloseAndFlush(); }
