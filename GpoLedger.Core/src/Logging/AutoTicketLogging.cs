using System.Reflection;
using Serilog;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Sinks.AutoTicket;

namespace GpoLedger.Core.Logging;

/// <summary>
/// Add-on to GpoLedger's existing Serilog log — does NOT replace it. Every entry
/// still goes to the normal sinks exactly as before; AutoTicket just gets a
/// second listener that only receives errors and worse.
/// </summary>
public static class AutoTicketLogging
{
    /// <summary>Name of the environment variable that may carry an ingest key.</summary>
    public const string KeyEnvironmentVariable = "GPOLEDGER_AUTOTICKET_KEY";

    /// <summary>Assembly metadata key the ingest key is embedded under at build time.</summary>
    public const string KeyMetadataName = "AutoTicketIngestKey";

    /// <summary>The environment this product's tickets are filed under.</summary>
    public const string EnvironmentName = "customer";

    /// <summary>
    /// Normalize requires this prefix plus at least one more character after trimming. "at_x"
    /// passes, while "at_" and "$(Key)" do not.
    /// </summary>
    internal const string KeyPrefix = "at_";

    /// <summary>
    /// Non-throwing: every failure is reported via <see cref="SelfLog"/> and logging
    /// continues with only the normal sinks wired — a bad key or unreachable endpoint
    /// must never take down the product's own logging.
    /// </summary>
    public static LoggerConfiguration AddAutoTicket(this LoggerConfiguration configuration, string appName, string appVersion)
    {
        try
        {
            // TestKeyOverride fills the environment-key slot, so a non-null override wins over the
            // embedded key. In this build it returns null, leaving only the embedded key.
            return AddAutoTicket(
                configuration, appName, appVersion, EmbeddedKey(), TestKeyOverride(), null, out _);
        }
        catch (Exception ex)
        {
            // Catches failures raised before the inner overload runs, such as the metadata read in
            // EmbeddedKey.
            Report(ex);
            return configuration;
        }
    }

    /// <summary>
    /// Pure form for tests: same wiring, explicit keys in, and <paramref name="added"/>
    /// reports whether the sink actually got wired. Resolution order is
    /// <paramref name="environmentKey"/> first, then <paramref name="embeddedKey"/>.
    /// <paramref name="extraOptions"/> is applied AFTER the fixed wiring.
    /// </summary>
    public static LoggerConfiguration AddAutoTicket(
        LoggerConfiguration configuration, string appName, string appVersion,
        string? embeddedKey, string? environmentKey,
        Action<AutoTicketSinkOptions>? extraOptions, out bool added)
    {
        added = false;
        try
        {
            var key = ResolveKey(embeddedKey, environmentKey);
            if (key is null)
                return configuration;

            // The Error floor applies to this sink only; lower levels still reach the existing
            // sinks.
            configuration.WriteTo.AutoTicket(key, options =>
            {
                options.AppName = appName;
                options.AppVersion = appVersion;
                options.Environment = EnvironmentName;

                // Never forward structured ({Props}) values as context — policy settings
                // and hostnames can carry sensitive data. The formatted message is what
                // identifies the failure.
                options.IncludeProperties = false;

                // Runs last, so it can override any fixed setting above, including
                // IncludeProperties.
                extraOptions?.Invoke(options);
            }, LogEventLevel.Error);
            // Set only after WriteTo.AutoTicket has returned; any throw leaves it false.
            added = true;
        }
        catch (Exception ex)
        {
            added = false;
            Report(ex);
        }
        return configuration;
    }

    /// <summary>Hook for a test-supplied key; this build supplies none.</summary>
    public static string? TestKeyOverride()
    {
        return null;
    }

    /// <summary>The environment key wins over the embedded key.</summary>
    public static string? ResolveKey(string? embeddedKey, string? environmentKey)
        => Normalize(environmentKey) ?? Normalize(embeddedKey);

    /// <summary>
    /// A key is accepted only when it looks like one, so a project-group or CI value
    /// that never resolved (its literal "$(...)" token) can't be mistaken for a key.
    /// </summary>
    public static string? Normalize(string? key)
        => key is not null && key.Trim() is { Length: > 3 } k && k.StartsWith(KeyPrefix, StringComparison.Ordinal)
            ? k
            : null;

    /// <summary>The running build's version (three components), for tickets' app_version — "0.0.0" outside an executing assembly.</summary>
    public static string CurrentVersion()
        => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The key embedded at build time, or null — the normal state for a developer build.</summary>
    public static string? EmbeddedKey()
    {
        // The first matching attribute wins. Its value is returned untrimmed and unchecked;
        // Normalize in ResolveKey does the validation.
        foreach (var attribute in typeof(AutoTicketLogging).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            if (string.Equals(attribute.Key, KeyMetadataName, StringComparison.Ordinal))
                return attribute.Value;
        return null;
    }

    private static void Report(Exception ex)
    {
        // Only the exception's type name is written, never its message.
        try { SelfLog.WriteLine("GpoLedger: AutoTicket error reports are off ({0})", ex.GetType().Name); }
        catch { /* swallow on purpose - logging plumbing must never throw into the product */ }
    }
}
