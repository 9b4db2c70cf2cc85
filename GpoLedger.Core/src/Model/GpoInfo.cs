namespace GpoLedger.Core.Model;

/// <summary>
/// One Group Policy Object.
/// Id is the GPO's GUID. CreatedUtc/ModifiedUtc are UTC; null = not reported.
/// </summary>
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
