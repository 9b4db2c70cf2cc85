namespace GpoLedger.Core.Model;

public sealed record CaptureOutcome(
    Guid GpoId, string GpoName, CaptureKind Kind, string? VersionId, string? Error = null)
{
    /// <summary>
    /// Not a constructor parameter, so it stays false unless set with an initializer.
    /// </summary>
    public bool FromDomain { get; init; }
}

/// <summary>What a collection or restore run did, for the UI/CLI.</summary>
public sealed class CaptureSummary
{
    public string Domain { get; init; } = "";
    /// <summary>
    /// Unless set, this is the moment the summary object was created.
    /// </summary>
    public DateTime AtUtc { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// These lists are get-only, so they are never null or replaced; callers add to them.
    /// </summary>
    public List<CaptureOutcome> Outcomes { get; } = new List<CaptureOutcome>();
    public List<CaptureOutcome> Unreviewed { get; } = new List<CaptureOutcome>();
    public List<string> Damaged { get; } = new List<string>();

    public int Count(CaptureKind k) => Outcomes.Count(o => o.Kind == k);
    /// <summary>Set when the GPO list itself could not be read (no GPOs were processed).</summary>
    public string? ListError { get; set; }
    /// <summary>Set when the collection was aborted partway.</summary>
    public string? Aborted { get; set; }
    public bool NeedsAttention => ListError is not null || Unreviewed.Count > 0 || Damaged.Count > 0 || Aborted is not null;
}
