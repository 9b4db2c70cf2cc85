namespace GpoLedger.Core.Model;

/// <summary>Why a new version was captured — a stable vocabulary, so the history stays filterable.</summary>
public static class VersionReason
{
    /// <summary>
    /// These texts are the stored vocabulary; rewording one separates older history entries from
    /// newer ones.
    /// </summary>
    public const string First          = "First capture";
    public const string Changed        = "Changed";
    public const string Deleted        = "Deleted in the domain";
    public const string BeforeRollback = "Before rollback";
    public const string Rollback       = "Rollback";
}
