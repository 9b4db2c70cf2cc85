using GpoLedger.Core.Model;

namespace GpoLedger.Core.Source;

/// <summary>
/// Where the GPOs live and how to move them. Everything backend-specific is behind this interface, so the
/// diff, history and rollback code never has to care.
/// </summary>
public interface IGpoSource
{
    /// <summary>
    /// Domain and server travel with each call instead of being fixed on the source, so one
    /// instance can serve several domains. Both may be null on every member. Only ListAsync carries
    /// no summary; its result is read-only to callers.
    /// </summary>
    Task<IReadOnlyList<GpoInfo>> ListAsync(string? domain, string? server, CancellationToken ct);
    /// <summary>The GPO's report as XML.</summary>
    Task<string> GetReportXmlAsync(string? domain, string? server, Guid gpoId, CancellationToken ct);
    /// <summary>Take a full backup into <paramref name="folder"/> and return the backup id.</summary>
    Task<string> BackupAsync(string? domain, string? server, Guid gpoId, string folder, CancellationToken ct);
    /// <summary>Restore a backup over the GPO, in place.</summary>
    Task RestoreAsync(string? domain, string? server, string backupFolder, string backupId, CancellationToken ct);
    /// <summary>Import a backup as a brand-new GPO (the last-resort restore of a deleted one). Returns its id.</summary>
    Task<Guid> ImportAsNewAsync(string? domain, string? server, string backupFolder, string backupId, string newName, CancellationToken ct);
    /// <summary>Who last modified this GPO, or null when nobody can tell.
    /// Best effort by design: this is an attribution aid, never authoritative.</summary>
    Task<string?> FindChangedByAsync(string? domain, string? server, Guid gpoId, DateTime modifiedUtc, CancellationToken ct);
}
