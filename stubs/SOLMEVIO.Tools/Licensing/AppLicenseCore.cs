// STAND-IN for the licensing core of SOLMEVIO.Tools, the maker's library, which no registry serves.
// It answers unpaid. The licensing server can't be had: trial, activation and revalidation check
// what they are given, then always refuse, and no licence file can be verified here. Only a test's
// own call to SetStateForTests gives a paid state; nothing in the product or in stubs/ calls it.
using System.Text.RegularExpressions;

namespace SOLMEVIO.Tools;

public sealed class AppLicenseOptions
{
    public string ProductKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PurchaseUrl { get; set; } = "";
    public string PrivacyUrl { get; set; } = "";
    public string SupportUrl { get; set; } = "";
    public int TrialDays { get; set; }
    public IReadOnlyDictionary<string, string> PinnedKeys { get; set; } = new Dictionary<string, string>();
    public Func<string> LicenseFilePath { get; set; } = () => "";
}

public enum AppLicenseTier { Free, Trial, Licensed }

public enum LicenseStatus { NotLicensed, Trial, Licensed, Expired }

/// <summary>The claims of the running licence, by name.</summary>
public static class LicenseManager
{
    internal static Dictionary<string, string> Features { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static string? GetFeature(string name) => Features.TryGetValue(name, out var value) ? value : null;
}

public sealed class AppLicenseCore
{
    /// <summary>A paid licence is confirmed with the server about every 12 hours.</summary>
    private static readonly TimeSpan RevalidateEvery = TimeSpan.FromHours(12);
    private readonly AppLicenseOptions _options;
    private AppLicenseTier _tier = AppLicenseTier.Free;
    private DateTime? _endsUtc;
    private DateTime _validatedUtc;
    private string? _fileNote;

    public AppLicenseCore(AppLicenseOptions options) => _options = options;

    public event EventHandler? LicenseChanged;

    public AppLicenseTier Tier => _tier;

    public LicenseStatus Status => _tier == AppLicenseTier.Free ? LicenseStatus.NotLicensed
        : _endsUtc is { } end && end <= DateTime.UtcNow ? LicenseStatus.Expired
        : _tier == AppLicenseTier.Trial ? LicenseStatus.Trial : LicenseStatus.Licensed;

    public bool IsAllowedToRun => Status is LicenseStatus.Trial or LicenseStatus.Licensed;

    /// <summary>Looks for the licence file once. One that is there can't be verified here, so it pays nothing.</summary>
    public void Initialize()
    {
        var path = _options.LicenseFilePath();
        _fileNote = path.Length > 0 && File.Exists(path) ? $"The license file {path} could not be verified." : null;
    }

    public Task RevalidateIfDueAsync()
    {
        if (_tier == AppLicenseTier.Free || DateTime.UtcNow - _validatedUtc < RevalidateEvery) return Task.CompletedTask;
        // The licensing server refuses: the licence is no longer confirmed.
        SetState(AppLicenseTier.Free, null, null);
        return Task.CompletedTask;
    }

    public Task<(bool ok, string message)> ActivateAsync(string licenseKey, string email, Action<string>? progress)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) return Task.FromResult((false, "Enter the license key."));
        if (!IsValidEmail(email)) return Task.FromResult((false, $"'{email}' is not a valid email address."));
        progress?.Invoke("Contacting the licensing server...");
        return Task.FromResult((false, $"The licensing server refused to activate this key for {_options.DisplayName}. Nothing was changed."));
    }

    public Task<(bool ok, string message)> StartTrialAsync(string email, Action<string>? progress)
    {
        if (!IsValidEmail(email)) return Task.FromResult((false, $"'{email}' is not a valid email address."));
        progress?.Invoke("Contacting the licensing server...");
        return Task.FromResult((false, $"The licensing server refused the {_options.TrialDays}-day trial of {_options.DisplayName}. Nothing was changed."));
    }

    public Task<(bool ok, string message)> ImportLicenseFileAsync(string path) =>
        Task.FromResult(File.Exists(path)
            ? (false, $"The license file {path} could not be verified against the license signing keys. Nothing was changed.")
            : (false, $"There is no file {path}."));

    public static bool IsValidEmail(string email) =>
        !string.IsNullOrWhiteSpace(email) && Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

    public string StatusText() => Status switch
    {
        LicenseStatus.Trial => $"Trial of {_options.DisplayName}{Until()}.",
        LicenseStatus.Licensed => $"{_options.DisplayName} is licensed{Until()}.",
        LicenseStatus.Expired => $"The license of {_options.DisplayName} ended on {_endsUtc!.Value.ToLocalTime():d}.",
        _ => $"No license: free edition of {_options.DisplayName}." + (_fileNote is null ? "" : " " + _fileNote),
    };

    private string Until() => _endsUtc is { } end ? $" until {end.ToLocalTime():d}" : "";

    /// <summary>A warning once a paid state ends within 14 days, or has ended.</summary>
    public string? ExpiryWarning()
    {
        if (_tier == AppLicenseTier.Free || _endsUtc is not { } end) return null;
        var days = (int)Math.Ceiling((end - DateTime.UtcNow).TotalDays);
        return days <= 0 ? $"Your {(_tier == AppLicenseTier.Trial ? "trial" : "license")} has ended. Buy a license at {_options.PurchaseUrl}."
            : days <= 14 ? $"Your {(_tier == AppLicenseTier.Trial ? "trial" : "license")} ends in {days} day{(days == 1 ? "" : "s")}."
            : null;
    }

    /// <summary>FOR TESTS ONLY: the one way to a paid state. Nothing in the product or stubs/ calls it.</summary>
    public void SetStateForTests(AppLicenseTier tier, DateTime? endsUtc, string? maxDomains) => SetState(tier, endsUtc, maxDomains);

    private void SetState(AppLicenseTier tier, DateTime? endsUtc, string? maxDomains)
    {
        _tier = tier;
        _endsUtc = endsUtc;
        _validatedUtc = DateTime.UtcNow;
        LicenseManager.Features.Clear();
        if (maxDomains is not null) LicenseManager.Features["maxDomains"] = maxDomains;
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }
}
