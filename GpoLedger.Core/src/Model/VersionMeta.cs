using System.Text.Json.Serialization;

namespace GpoLedger.Core.Model;

/// <summary>
/// One saved version of a policy. The settings themselves are saved as a report next to it.
/// </summary>
public sealed class VersionMeta
{
    /// <summary>
    /// FormatId and test copy names read its first 17 characters as yyyyMMddHHmmssfff UTC, so it
    /// must be at least that long.
    /// </summary>
    public string VersionId { get; set; } = "";
    public Guid GpoId { get; set; }
    /// <summary>The policy name at that moment: the GPO itself may have been renamed or deleted since.</summary>
    public string GpoName { get; set; } = "";
    public string Domain { get; set; } = "";
    /// <summary>When GpoLedger saved this version, UTC.</summary>
    public DateTime CapturedUtc { get; set; }
    /// <summary>The policy's own "changed" date at that moment.</summary>
    public DateTime? GpoModifiedUtc { get; set; }
    /// <summary>Hash of the settings list: what makes "nothing changed" detectable.</summary>
    public string ContentHash { get; set; } = "";
    /// <summary>
    /// A deleted marker copies this and the hash from the version before it.
    /// </summary>
    public int SettingCount { get; set; }
    /// <summary>Why this version exists: First capture / Changed / Deleted in the domain / Rollback. Always filled in.</summary>
    public string Reason { get; set; } = "";
    /// <summary>Unreviewed / Approved.</summary>
    public string Status { get; set; } = VersionStatus.Unreviewed;
    /// <summary>
    /// Empty until approved. A first capture gets "GpoLedger (first capture)", and a rollback
    /// capture gets the user.
    /// </summary>
    public string ApprovedBy { get; set; } = "";
    public DateTime? ApprovedUtc { get; set; }
    public string Note { get; set; } = "";
    /// <summary>Id of the backup taken at the same moment; null for a 'deleted' entry (the policy no longer exists).</summary>
    public string? BackupId { get; set; }
    /// <summary>True for a point where the policy was no longer in the domain: the history of a policy is not broken by a delete.</summary>
    public bool Deleted { get; set; }
    /// <summary>
    /// Rollback and test copies require this. It is false for deleted markers and for any version
    /// without a backup id.
    /// </summary>
    [JsonIgnore]
    public bool HasBackup => !Deleted && BackupId != null;
    /// <summary>Who changed the policy in AD, filled in when the change is noticed.</summary>
    public string ChangedBy { get; set; } = "";
}

public enum ChangeKind { Added, Removed, Changed }
