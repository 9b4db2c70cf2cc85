/*
 * Immutable record of one user action on a GPO, timestamped in UTC.
 */
namespace GpoLedger.Core.Model;

public sealed record AuditEntry(
    DateTime AtUtc, string User, string Action,
    string GpoName, Guid GpoId, string? VersionId, string Detail);
