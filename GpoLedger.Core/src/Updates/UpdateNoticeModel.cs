using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using GpoLedger.Core.Config;
using Microsoft.Win32;
using Serilog;

namespace GpoLedger.Core.Updates;

/// <summary>What the Ratchet service answered: the newest version, where to get it and read about it.</summary>
public sealed record UpdateCheckResult(string LatestVersion, string? DownloadUrl, string? ReleaseNotesUrl);

/// <summary>One message above the tabs. Version is the version a NewVersion notice offers.</summary>
public sealed record UpdateNotice(UpdateNoticeKind Kind, string Text, string? ReleaseNotesUrl = null,
    bool OfferAddToRatchet = false, string? Version = null);

/// <summary>
/// The update check and the messages it leads to. The check sends SOLMEVIO's Ratchet service the
/// version number and nothing else, and is not sent when messages are off or an administrator's
/// DisableUpdateChecks policy is set. The user's choices are kept in a small file in the data
/// folder, and "messages off for all applications" in the one beside it that every SOLMEVIO
/// application reads.
/// </summary>
public sealed class UpdateNoticeModel
{
    /// <summary>Points the model at another Ratchet service, such as the stand-in in stubs/.</summary>
    public const string RatchetUrlVariable = "GPOLEDGER_RATCHET_URL";
    public const string DefaultRatchetUrl = "https://ratchet.vendor.example/api";
    /// <summary>How long "Remind me later" puts the Ratchet reminder off.</summary>
    public static readonly TimeSpan RemindLater = TimeSpan.FromDays(30);
    private const string PolicyKey = @"SOFTWARE\Policies\SOLMEVIO\GpoLedger";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly Regex WebLink = new(@"https?://[^\s<>""]+", RegexOptions.IgnoreCase);

    private readonly string _product;
    private readonly string _version;
    private readonly string _appFile;
    private readonly string _allAppsFile;
    private readonly Choices _app;
    private readonly Choices _allApps;

    public UpdateNoticeModel(string product, string version, string appFile, string allAppsFile)
    {
        _product = product;
        _version = version;
        _appFile = appFile;
        _allAppsFile = allAppsFile;
        _app = Load(appFile);
        _allApps = Load(allAppsFile);
    }

    public static UpdateNoticeModel ForProduct(string version) =>
        new("GpoLedger", version, Path.Combine(Paths.Root, "updates.json"),
            Path.Combine(Path.GetDirectoryName(Paths.Root) ?? Paths.Root, "updates.json"));

    private static string RatchetUrl =>
        (Environment.GetEnvironmentVariable(RatchetUrlVariable) is { Length: > 0 } url ? url : DefaultRatchetUrl).TrimEnd('/');

    public bool MessagesOff => _app.MessagesOff || _allApps.MessagesOff;

    /// <summary>Null when no check was sent or it failed: then nothing is shown.</summary>
    public async Task<UpdateCheckResult?> CheckAsync()
    {
        if (MessagesOff || DisabledByPolicy()) return null;
        try
        {
            var json = await Http.GetStringAsync($"{RatchetUrl}/check/{Uri.EscapeDataString(_product)}?version={Uri.EscapeDataString(_version)}").ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            string? Text(string name) => doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            return Text("version") is { Length: > 0 } latest ? new UpdateCheckResult(latest, Text("url"), Text("releaseNotes")) : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            Log.Information("The update check failed: {Error}", e.Message);
            return null;
        }
    }

    /// <summary>A newer version that wasn't skipped, then the Ratchet reminder until it is added, dismissed or put off.</summary>
    public IReadOnlyList<UpdateNotice> NoticesFor(UpdateCheckResult? result)
    {
        var notices = new List<UpdateNotice>();
        if (result is null || MessagesOff) return notices;
        if (Version.TryParse(result.LatestVersion, out var latest) && Version.TryParse(_version, out var mine) && latest > mine
            && result.LatestVersion != _app.SkippedVersion)
            notices.Add(new UpdateNotice(UpdateNoticeKind.NewVersion,
                $"{_product} {result.LatestVersion} is available; you have {_version}." + (IsWebLink(result.DownloadUrl) ? " Get it at " + result.DownloadUrl : ""),
                IsWebLink(result.ReleaseNotesUrl) ? result.ReleaseNotesUrl : null, Version: result.LatestVersion));
        if (!_app.AddedToRatchet && !_app.ReminderOff && (_app.RemindAfterUtc is not { } after || DateTime.UtcNow >= after))
            notices.Add(new UpdateNotice(UpdateNoticeKind.Ratchet,
                $"Ratchet keeps SOLMEVIO's applications up to date for you. Add {_product} to Ratchet and new versions come to you.",
                OfferAddToRatchet: true));
        return notices;
    }

    /// <summary>Show again, or turn messages off for this application or for all of SOLMEVIO's.</summary>
    public void SetMessages(bool show, bool allApps)
    {
        _app.MessagesOff = !show && !allApps;
        _allApps.MessagesOff = !show && allApps;
        Save(_appFile, _app);
        Save(_allAppsFile, _allApps);
    }

    public void SkipVersion(UpdateNotice notice)
    {
        _app.SkippedVersion = notice.Version;
        Save(_appFile, _app);
    }

    /// <summary>"Remind me later".</summary>
    public void ReminderShown()
    {
        _app.RemindAfterUtc = DateTime.UtcNow + RemindLater;
        Save(_appFile, _app);
    }

    public void DontShowReminderAgain()
    {
        _app.ReminderOff = true;
        Save(_appFile, _app);
    }

    public async Task<(bool ok, string message)> AddToRatchetAsync()
    {
        try
        {
            var body = JsonSerializer.Serialize(new Dictionary<string, string> { ["product"] = _product, ["version"] = _version });
            using var response = await Http.PostAsync(RatchetUrl + "/add", new StringContent(body, System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (false, $"Ratchet did not add {_product} ({(int)response.StatusCode}). Try again later.");
            _app.AddedToRatchet = true;
            Save(_appFile, _app);
            return (true, $"{_product} was added to Ratchet.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return (false, "Ratchet could not be reached: " + e.Message);
        }
    }

    /// <summary>Absolute http and https addresses only.</summary>
    public static bool IsWebLink(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>The web addresses in a notice's text; punctuation that ends a sentence is not part of one.</summary>
    public static IEnumerable<(int start, int length, string url)> LinksIn(string text)
    {
        foreach (Match m in WebLink.Matches(text))
        {
            var url = m.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', '\'');
            if (IsWebLink(url)) yield return (m.Index, url.Length, url);
        }
    }

    /// <summary>The policy lives where Windows keeps policies, for the machine or the user; without a registry there is none.</summary>
    private static bool DisabledByPolicy()
    {
        try
        {
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using var key = hive.OpenSubKey(PolicyKey);
                if (key?.GetValue("DisableUpdateChecks") is int n && n != 0) return true;
            }
        }
        catch (Exception e) when (e is PlatformNotSupportedException or TypeInitializationException or System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
        return false;
    }

    private static Choices Load(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<Choices>(File.ReadAllText(path)) ?? new Choices() : new Choices(); }
        catch (Exception e) when (e is JsonException or IOException) { return new Choices(); }
    }

    private static void Save(string path, Choices choices)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(choices));
    }

    internal sealed class Choices
    {
        public bool MessagesOff { get; set; }
        public string? SkippedVersion { get; set; }
        public DateTime? RemindAfterUtc { get; set; }
        public bool ReminderOff { get; set; }
        public bool AddedToRatchet { get; set; }
    }
}
