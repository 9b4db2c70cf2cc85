namespace GpoLedger.Core.Config;

/// <summary>Where GpoLedger writes its data.</summary>
public static class Paths
{
    /// <summary>Data folder. Override for tests with the GPOLEDGER_DATA environment variable.</summary>
    public static string Root
    {
        get
        {
            // An unset or empty variable falls back to the user's local application data folder.
            var overrideRoot = Environment.GetEnvironmentVariable("GPOLEDGER_DATA");
            return string.IsNullOrEmpty(overrideRoot)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLMEVIO", "GpoLedger")
                : overrideRoot;
        }
    }
    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string LogDir => Path.Combine(Root, "Logs");
    /// <summary>One folder per domain, one per policy, one per saved version.</summary>
    public static string LedgerDir => Path.Combine(Root, "Ledger");
    /// <summary>Folder for reports.</summary>
    public static string ReportDir => Path.Combine(Root, "Reports");
    /// <summary>The licence is one file for the machine.</summary>
    public static string LicenseDir => Environment.GetEnvironmentVariable("GPOLEDGER_DATA")
        is { Length: > 0 } overrideRoot
            ? Path.Combine(overrideRoot, "License")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GpoLedger", "License");
    /// <summary>
    /// Without the override, the licence is under the machine-wide application data folder, not per
    /// user like the other folders.
    /// </summary>
    public static string LicenseFile => Path.Combine(LicenseDir, "license.dat");

    public static void EnsureAll()
    {
        // CreateDirectory does nothing for a folder that exists, so this can run at every start.
        foreach (var d in new[] { Root, LogDir, LedgerDir, ReportDir, LicenseDir })
            Directory.CreateDirectory(d);
    }
}
