namespace GpoLedger.Core.Model;

/// <summary>Whether a recorded version has been reviewed and approved.</summary>
public static class VersionStatus
{
    /// <summary>
    /// These texts form a stable vocabulary, so rewording one leaves recorded versions unmatched.
    /// </summary>
    public const string Unreviewed = "Unreviewed";
    public const string Approved   = "Approved";
}
