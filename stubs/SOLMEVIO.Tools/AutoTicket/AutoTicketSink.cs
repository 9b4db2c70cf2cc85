// STAND-IN for Serilog.Sinks.AutoTicket, the maker's sink for its AutoTicket service, which no
// registry serves and which can't be reached from here. Each event that reaches the sink is written
// as one ticket line to Serilog's SelfLog; its properties only where IncludeProperties says so.
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;

namespace Serilog.Sinks.AutoTicket;

public sealed class AutoTicketSinkOptions
{
    public string AppName { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Environment { get; set; } = "";
    public bool IncludeProperties { get; set; } = true;
}

public static class AutoTicketSinkExtensions
{
    public static LoggerConfiguration AutoTicket(this LoggerSinkConfiguration sinkConfiguration, string key,
        Action<AutoTicketSinkOptions>? configure = null, LogEventLevel restrictedToMinimumLevel = LogEventLevel.Error)
    {
        var options = new AutoTicketSinkOptions();
        configure?.Invoke(options);
        return sinkConfiguration.Sink(new AutoTicketSink(options), restrictedToMinimumLevel);
    }
}

internal sealed class AutoTicketSink : ILogEventSink
{
    private readonly AutoTicketSinkOptions _options;

    public AutoTicketSink(AutoTicketSinkOptions options) => _options = options;

    public void Emit(LogEvent logEvent)
    {
        var line = $"AutoTicket ticket: {_options.AppName} {_options.AppVersion} ({_options.Environment}) [{logEvent.Level}] {logEvent.RenderMessage()}";
        if (logEvent.Exception is { } ex) line += $" | {ex.GetType().FullName}: {ex.Message}";
        if (_options.IncludeProperties && logEvent.Properties.Count > 0)
            line += " | " + string.Join(", ", logEvent.Properties.Select(p => $"{p.Key}={p.Value}"));
        SelfLog.WriteLine("{0}", line);
    }
}
