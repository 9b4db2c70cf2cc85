using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GpoLedger.Core.Model;

namespace GpoLedger.Core.Source;

/// <summary>A GPMC/AD operation failed. The message is safe to show in the UI.</summary>
public sealed class GpoSourceException : Exception
{
    public GpoSourceException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Talks to a domain through the GroupPolicy PowerShell module, which is what RSAT ships.
/// We run one script per call with the arguments passed as
/// environment variables, so nothing typed into a form can take part in the script text. Every script
/// starts by forcing UTF-8 output, because Windows PowerShell otherwise writes the report as UTF-16.
/// </summary>
public sealed class PowerShellGpoSource : IGpoSource
{
    /// <summary>A domain that does not answer must not make the application sit forever.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Every script starts with this block. Stop turns any cmdlet error into a terminating one, so
    /// the process exits non-zero. $p is splatted into each cmdlet, and when GL_DOMAIN and
    /// GL_SERVER are blank it stays empty, so the cmdlets use the computer's own domain.
    /// </summary>
    const string Head = """
        $ErrorActionPreference = 'Stop'
        [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false)
        Import-Module GroupPolicy
        $p = @{}
        if ($env:GL_DOMAIN) { $p.Domain = $env:GL_DOMAIN }
        if ($env:GL_SERVER) { $p.Server = $env:GL_SERVER }
        """;

    public async Task<IReadOnlyList<GpoInfo>> ListAsync(string domain, string server, CancellationToken ct)
    {
        // @() makes the result an array even when there is one GPO. The times are written as UTC
        // round-trip strings, so ParseList reads them the same way under any culture.
        var json = await RunAsync($$"""
            {{Head}}
            $r = @(Get-GPO -All @p | ForEach-Object { [pscustomobject]@{
                Id = $_.Id.ToString(); Name = $_.DisplayName; Domain = $_.DomainName
                Created = $_.CreationTime.ToUniversalTime().ToString('o'); Modified = $_.ModificationTime.ToUniversalTime().ToString('o'); Status = $_.GpoStatus.ToString() } })
            ConvertTo-Json -InputObject $r -Compress
            """, Env(domain, server), ct).ConfigureAwait(false);
        // The requested domain fills in for rows whose Domain came back empty.
        return ParseList(json, domain);
    }

    public Task<string> GetReportXmlAsync(string domain, string server, Guid gpoId, CancellationToken ct) =>
        RunAsync($"""
            {Head}
            Get-GPOReport -Guid $env:GL_ID -ReportType Xml @p
            """, Env(domain, server, id: gpoId), ct);

    public async Task<string> BackupAsync(string domain, string server, Guid gpoId, string folder, CancellationToken ct)
    {
        // This is a no-op when the folder already exists. The returned ID names the subfolder that
        // Restore and Import later need.
        Directory.CreateDirectory(folder);
        // Backup-GPO writes into a new random subfolder and returns the backup ID.
        var id = await RunAsync($"""
            {Head}
            (Backup-GPO -Guid $env:GL_ID -Path $env:GL_PATH @p).Id.ToString()
            """, Env(domain, server, id: gpoId, path: folder), ct).ConfigureAwait(false);
        // Trimmed because the output ends with a line break.
        return id.Trim();
    }

    public async Task RestoreAsync(string domain, string server, string backupFolder, string backupId, CancellationToken ct)
    {
        await RunAsync($"""
            {Head}
            Restore-GPO -BackupId $env:GL_BACKUP -Path $env:GL_PATH @p | Out-Null
            """, Env(domain, server, backup: backupId, path: backupFolder), ct).ConfigureAwait(false);
    }

    public async Task<Guid> ImportAsNewAsync(string domain, string server, string backupFolder, string backupId, string newName, CancellationToken ct)
    {
        var id = await RunAsync($"""
            {Head}
            (Import-GPO -BackupId $env:GL_BACKUP -Path $env:GL_PATH -TargetName $env:GL_TARGET -CreateIfNeeded @p).Id.ToString()
            """, Env(domain, server, backup: backupId, path: backupFolder, target: newName), ct).ConfigureAwait(false);
        // Guid.Parse throws FormatException rather than GpoSourceException if the output is not a
        // GUID.
        return Guid.Parse(id.Trim());
    }

    /// <summary>
    /// Asks the domain controller's Security event log (directory service change events) who last
    /// changed this policy object, where that auditing is switched on. Returns null when it is off,
    /// which is how Active Directory ships by default, or when the log has rolled over.
    /// </summary>
    public async Task<string?> FindChangedByAsync(string domain, string server, Guid gpoId, DateTime modifiedUtc, CancellationToken ct)
    {
        try
        {
            // The script's own try/catch swallows lookup errors, so they give empty output and a
            // null result. When no server is given it asks the PDC role owner. The 15 minutes
            // before the modification time leave room for the event being logged slightly earlier.
            // Get-WinEvent lists newest first, so -First 1 takes the latest matching event.
            var who = await RunAsync($$"""
                {{Head}}
                try {
                    $dc = $env:GL_SERVER
                    if (-not $dc) {
                        $name = if ($env:GL_DOMAIN) { $env:GL_DOMAIN } else { [System.DirectoryServices.ActiveDirectory.Domain]::GetCurrentDomain().Name }
                        $ctx = New-Object System.DirectoryServices.ActiveDirectory.DirectoryContext('Domain', $name)
                        $dc = [System.DirectoryServices.ActiveDirectory.Domain]::GetDomain($ctx).PdcRoleOwner.Name
                    }
                    $since = [datetime]::Parse($env:GL_SINCE, [Globalization.CultureInfo]::InvariantCulture, [Globalization.DateTimeStyles]::RoundtripKind).AddMinutes(-15)
                    $ev = Get-WinEvent -ComputerName $dc -FilterHashtable @{ LogName = 'Security'; Id = 5136; StartTime = $since } |
                          Where-Object { $_.Message -like "*$($env:GL_ID)*" } | Select-Object -First 1
                    if ($ev) {
                        $d = @{}
                        ([xml]$ev.ToXml()).Event.EventData.Data | ForEach-Object { $d[$_.Name] = $_.'#text' }
                        "$($d.SubjectDomainName)\$($d.SubjectUserName)"
                    }
                } catch { }
                """, Env(domain, server, id: gpoId, since: modifiedUtc), ct).ConfigureAwait(false);
            // The outer catch below also maps a timeout, start failure or non-zero exit to null.
            // Cancellation by the caller still propagates.
            return string.IsNullOrWhiteSpace(who) ? null : who.Trim();
        }
        catch (GpoSourceException) { return null; }
    }

    /// <summary>
    /// The JSON may be an array of rows or a single bare object, so
    /// this accepts either shape. Anything without a valid Id is not a GPO and is dropped.
    /// </summary>
    public static IReadOnlyList<GpoInfo> ParseList(string json, string requestedDomain)
    {
        // Blank output yields an empty list rather than a JsonDocument parse error.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<GpoInfo>();
        using var doc = JsonDocument.Parse(json);
        var rows = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : new List<JsonElement> { doc.RootElement };
        var list = new List<GpoInfo>();
        foreach (var row in rows)
        {
            // A missing or non-string property reads as "", so S never returns null.
            string S(string n) => row.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            // A time without an offset is taken as UTC, and the result always has Kind Utc.
            // Unparseable or blank text gives null.
            DateTime? D(string n) => DateTime.TryParse(S(n), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
            if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("Id", out var idEl) || !Guid.TryParse(idEl.GetString(), out var gid))
                continue;
            list.Add(new GpoInfo(gid, S("Name"), S("Domain").Length > 0 ? S("Domain") : requestedDomain,
                D("Created"), D("Modified"), S("Status")));
        }
        return list;
    }

    static Dictionary<string, string> Env(string domain, string server,
        Guid? id = null, string? path = null, string? backup = null, string? target = null, DateTime? since = null)
    {
        // Null becomes "", which the script's if test treats as absent.
        var e = new Dictionary<string, string> { ["GL_DOMAIN"] = domain ?? "", ["GL_SERVER"] = server ?? "" };
        // The "D" format gives hyphenated hex digits without braces. This is the text that both
        // Get-GPO -Guid and the event message match receive.
        if (id is not null) e["GL_ID"] = id.Value.ToString("D");
        if (path is not null) e["GL_PATH"] = path;
        if (backup is not null) e["GL_BACKUP"] = backup;
        if (target is not null) e["GL_TARGET"] = target;
        // Sent as UTC round-trip text, which the script parses back with RoundtripKind.
        if (since is not null) e["GL_SINCE"] = since.Value.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        return e;
    }

    async Task<string> RunAsync(string script, Dictionary<string, string> env, CancellationToken ct)
    {
        // A fixed path under the system directory, so a PATH lookup cannot pick a different host.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,
            "WindowsPowerShell", "v1.0", "powershell.exe")) {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = false,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
        };
        // Encoded, never as a file. A script file would need an execution policy decision and would
        // write something to disk next to the user's data; this can be overridden per process only.
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) })
            start.ArgumentList.Add(a);
        // Arguments travel only as environment variables of the child process.
        foreach (var kv in env) start.Environment[kv.Key] = kv.Value;

        Process proc;
        // Process.Start can return null, and that is reported the same way as a start failure.
        try { proc = Process.Start(start) ?? throw new GpoSourceException("Windows PowerShell could not be started."); }
        catch (Win32Exception e) { throw new GpoSourceException("Windows PowerShell could not be started: " + e.Message, e); }
        using (proc)
        {
            // One token covers both the caller's cancellation and the timeout.
            using var onTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            onTimeout.CancelAfter(Timeout);
            // Both pipes are drained while waiting. Otherwise a full stdout or stderr buffer would
            // block the child and WaitForExit would never return.
            var readOut = proc.StandardOutput.ReadToEndAsync(onTimeout.Token);
            var readErr = proc.StandardError.ReadToEndAsync(onTimeout.Token);
            try { await proc.WaitForExitAsync(onTimeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // Kill throws InvalidOperationException if the process has already exited.
                try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                // A cancellation by the caller is rethrown as-is. Only the timeout becomes a user
                // message.
                if (ct.IsCancellationRequested) throw;
                throw new GpoSourceException($"The domain did not answer within {Timeout.TotalMinutes:0} minutes.");
            }
            // These reads finish once the exited process's pipes close.
            var output = await readOut.ConfigureAwait(false);
            var error = await readErr.ConfigureAwait(false);
            if (proc.ExitCode != 0)
            {
                // An empty cleaned stderr falls back to the exit code message.
                var clean = Clean(error);
                throw new GpoSourceException(clean.Length > 0 ? clean : $"Windows PowerShell stopped with exit code {proc.ExitCode}.");
            }
            return output;
        }
    }

    /// <summary>
    /// PowerShell reports errors as CLIXML on stderr when it notices the host has no real console,
    /// which is always the case here. Pull out the message text, and try to name the real problem when
    /// the module simply is not installed.
    /// </summary>
    public static string Clean(string? stderr)
    {
        if (string.IsNullOrWhiteSpace(stderr)) return "";
        var text = stderr.Trim();
        if (text.StartsWith("#< CLIXML", StringComparison.Ordinal))
        {
            // Only the Error stream strings are kept. _x000D__x000A_ is how CLIXML escapes a line
            // break inside one.
            var parts = Regex.Matches(text, @"<S S=""Error"">(.*?)</S>", RegexOptions.Singleline).Cast<Match>()
                             .Select(m => System.Net.WebUtility.HtmlDecode(m.Groups[1].Value).Replace("_x000D__x000A_", " ").Trim());
            text = string.Join(" ", parts);
        }
        if (text.Contains("'GroupPolicy' was not loaded", StringComparison.OrdinalIgnoreCase)
            || text.Contains("not recognized as the name of a cmdlet", StringComparison.OrdinalIgnoreCase))
            return "The Group Policy PowerShell module is not installed on this computer. Install the Windows feature 'Group Policy Management' (RSAT: Group Policy Management Tools), or run GpoLedger on a domain controller.";
        // A PowerShell error reads "<The message>. At line:N ..."  -  the script position is not news to a user.
        var at = text.IndexOf(" At line:", StringComparison.Ordinal);
        // at > 0 keeps the text intact when it starts with the marker.
        if (at > 0) text = text[..at];
        // Skip lines that only give a script position and keep the first one with the message.
        var meaningful = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)
                             .FirstOrDefault(l => !l.StartsWith("At ", StringComparison.Ordinal)) ?? text;
        // Capped at 400 characters for display.
        return meaningful.Length > 400 ? meaningful[..400] : meaningful;
    }
}
