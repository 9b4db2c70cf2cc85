using GpoLedger.Core.Config;
using SOLMEVIO.Tools;

namespace GpoLedger.Core.Licensing;

/// <summary>
/// Thin wrapper around the shared <c>AppLicenseCore</c>. All plumbing lives there;
/// this file only binds this product's identity.
/// </summary>
public static class AppLicense
{
    public const string ProductKey   = "GpoLedger";
    public const string PurchaseUrl  = "https://www.vendor.example/products_services";
    public static string? LicenseFilePathOverride { get; set; }
    /// <summary>
    /// A blank or whitespace-only override counts as unset and falls back to Paths.LicenseFile.
    /// </summary>
    public static string LicenseFilePath => string.IsNullOrWhiteSpace(LicenseFilePathOverride)
        ? Paths.LicenseFile
        : LicenseFilePathOverride!;

    /// <summary>Length of the trial, in days.</summary>
    public const int TrialDays = 7;

    /// <summary>Privacy policy page.</summary>
    public const string PrivacyUrl = "https://www.vendor.example/privacy";

    /// <summary>The support hub.</summary>
    public const string SupportUrl = "https://helpdesk.example/d/vendor";

    /// <summary>
    /// Static field initializers run before this body, so Core already exists when the relay is
    /// attached. Subscribers listen here and never reach into Core.
    /// </summary>
    static AppLicense() => Core.LicenseChanged += (_, _) => LicenseChanged?.Invoke();

    /// <summary>Raised when the license state changes, so the UI can refresh its licensing
    /// display as soon as an activation commits.</summary>
    public static event Action? LicenseChanged;

    /// <summary>Public keys trusted for license signatures, by key id.</summary>
    public static Dictionary<string, string> PinnedKeys { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        // ECDSA P-256 public key (SPKI PEM). The private half stays server-side.
        { "4e6b4f75209f13a7",
            "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjfaelwNszJJOj5o/vT2C0nW9mfMVdWF8zo764QOj\n" +
            "wvON4z92onKg1ILRAN04Kiutl2Wtjyh0GZAZ3DRDRZOPxA==\n" +
            "-----END PUBLIC KEY-----" },
    };

    /// <summary>
    /// Static initializers run in textual order, so PinnedKeys must stay declared above Core or
    /// these options would capture null. The path is passed as a delegate, so each read sees the
    /// override's current value.
    /// </summary>
    public static AppLicenseCore Core { get; } = new(new AppLicenseOptions
    {
        ProductKey      = ProductKey,
        DisplayName     = ProductKey,
        PurchaseUrl     = PurchaseUrl,
        PrivacyUrl      = PrivacyUrl,
        SupportUrl      = SupportUrl,
        TrialDays       = TrialDays,
        PinnedKeys      = PinnedKeys,
        LicenseFilePath = () => LicenseFilePath,
    });

    /// <summary>True only when an active (including offline-grace) license is present.</summary>
    public static bool IsPaidEdition => Core.IsAllowedToRun;

    public static LicenseStatus Status => Core.Status;

    public static void Initialize() => Core.Initialize();

    public static Task RevalidateIfDueAsync() => Core.RevalidateIfDueAsync();

    public static Task<(bool ok, string message)> ActivateAsync(
        string licenseKey, string email, Action<string>? progress = null)
        => Core.ActivateAsync(licenseKey, email, progress);

    public static Task<(bool ok, string message)> ImportLicenseFileAsync(string path)
        => Core.ImportLicenseFileAsync(path);

    public static Task<(bool ok, string message)> StartTrialAsync(
        string email, Action<string>? progress = null)
        => Core.StartTrialAsync(email, progress);

    public static bool IsValidEmail(string email) => AppLicenseCore.IsValidEmail(email);

    public static string StatusText() => Core.StatusText();

    public static string? ExpiryWarning() => Core.ExpiryWarning();
}
