using System.Text.Json;

namespace GpoLedger.Core.Config;

/// <summary>One domain GpoLedger watches.</summary>
public sealed class DomainConfig
{
    /// <summary>Local id.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>DNS name, for example corp.example.com.</summary>
    public string Domain { get; set; } = "";
    /// <summary>Domain controller to use. Empty means "any".</summary>
    public string Server { get; set; } = "";
    /// <summary>Name shown on screens.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Domain) ? "(my domain)" : Domain;
}

/// <summary>
/// The property names are the JSON keys. Keys missing from the file keep these defaults.
/// </summary>
public sealed class AppSettings
{
    public List<DomainConfig> Domains { get; set; } = [];
    /// <summary>How often the scheduled capture runs, in minutes.</summary>
    public int CaptureEveryMinutes { get; set; } = 60;
    public bool ScheduledCapture { get; set; } = true;
}

public static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    public static AppSettings Load(string? path = null)
    {
        path ??= Paths.SettingsFile;
        try
        {
            // A file that holds JSON null also gives the defaults.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            // A broken settings file must not keep the tool from starting; it is moved aside.
            try { File.Move(path, path + ".damaged", overwrite: true); } catch (IOException) { }
            // The broken file becomes ".damaged", replacing an earlier one. If that move fails,
            // the file stays, and the next Load ends up here again.
            return new AppSettings();
        }
    }
    public static void Save(AppSettings settings, string? path = null)
    {
        path ??= Paths.SettingsFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a temp file and then replacing means a crash mid-write leaves the old
        // settings whole, not a truncated file.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Options));
        File.Move(tmp, path, overwrite: true);
    }
}
