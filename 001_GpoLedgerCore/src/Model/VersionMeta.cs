using System.Text.Json;
using System.Text.Json.Serialization;

namespace GpoLedger.Core.Model;

/// <summary>
/// Metadata for one version of one GPO.
/// </summary>
public sealed class VersionMeta
{
    /// <summary>
    /// String properties start empty, so a field missing from the JSON reads as "" rather than
    /// null.
    /// </summary>
    public string VersionId { get; set; } = "";
    public Guid GpoId { get; set; }
    public string GpoName { get; set; } = "";
    public string Domain { get; set; } = "";

    /// <summary>UTC instant the content was read.</summary>
    public DateTime CapturedUtc { get; set; }
    public string ContentHash { get; set; } = "";
    /// <summary>
    /// Stays Changed unless a caller sets another reason.
    /// </summary>
    public string Reason { get; set; } = "Changed";
    public string ChangedBy { get; set; } = "";

    /// <summary>Review status; starts as Unreviewed.</summary>
    public string Status { get; set; } = "Unreviewed";
    public string ApprovedBy { get; set; } = "";
    public DateTime? ApprovedUtc { get; set; }
    public string Note { get; set; } = "";

    /// <summary>GPO LastModified (UTC) at capture.</summary>
    public DateTime? GpoModifiedUtc { get; set; }

    /// <summary>The backup backing this version; empty when none exists.</summary>
    public string BackupId { get; set; } = "";
    /// <summary>True when the GPO was deleted at capture.</summary>
    public bool Deleted { get; set; }
    public int SettingCount { get; set; }
    /// <summary>
    /// Computed from BackupId and never serialized, so the two cannot disagree after a round trip.
    /// </summary>
    [JsonIgnore]
    public bool HasBackup => BackupId.Length > 0;
}
