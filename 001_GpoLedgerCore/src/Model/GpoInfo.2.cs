namespace GpoLedger.Core.Model;

/// <summary>A GPO as the domain says it is: what is shown in the UI.</summary>
public sealed record GpoInfo(
    Guid Id,
    string Name,
    string Domain,
    DateTime? CreatedUtc,
    DateTime? ModifiedUtc,
    string Status);

/// <summary>What one capture pass decided about one GPO.</summary>
public enum CaptureKind
{
    Unchanged,
    New,
    Changed,
    Deleted,
    /// <summary>
    /// Failed is the only kind that carries no version id.
    /// </summary>
    Failed,
}
