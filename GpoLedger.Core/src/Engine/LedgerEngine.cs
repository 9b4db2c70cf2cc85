using GpoLedger.Core.Config;
using GpoLedger.Core.Model;
using GpoLedger.Core.Source;
using GpoLedger.Core.Store;
using Serilog;

namespace GpoLedger.Core.Engine;

/// <summary>The hard work: ask what a capture would do, save it, and put a policy back.</summary>
public sealed class LedgerEngine
{
    private readonly IGpoSource _source;
    private readonly LedgerStore _store;
    public LedgerEngine(IGpoSource source, LedgerStore store)
    {
        _source = source;
        _store = store;
    }
    /// <summary>How long after the last full check we check every single policy again (unchanged ones included).</summary>
    public TimeSpan FullCheckEvery { get; init; } = TimeSpan.FromHours(24);
    /// <summary>Consecutive failures on the same domain after which we stop early and write it off as unreachable.</summary>
    public int MaxConsecutiveFailures { get; init; } = 5;
    /// <summary>For tests: what "now" is.</summary>
    public Func<DateTime> UtcNow { get; init; } = () => DateTime.UtcNow;

    /// <summary>Captures a whole domain.</summary>
    public async Task<CaptureSummary> CaptureAsync(DomainConfig domain, bool forceFull, IProgress<string>? progress, CancellationToken ct)
    {
        // AtUtc is read once at the start. Later UtcNow() calls give later times.
        var summary = new CaptureSummary { Domain = domain.Domain, AtUtc = UtcNow() };
        // The lock lasts until this method returns, so it also covers marking deletions and the
        // damaged-file scan. Without a lock, the summary comes back with only ListError set.
        using var gate = _store.TryLockDomain(domain.Domain);
        if (gate is null)
        {
            // Another capture or a rollback holds this domain. Never wait: say so and leave.
            summary.ListError = "Another GpoLedger capture or rollback of this domain is running right now. Try again in a minute.";
            return summary;
        }
        IReadOnlyList<GpoInfo> gpos;
        try { gpos = await _source.ListAsync(domain.Domain, domain.Server, ct).ConfigureAwait(false); }
        catch (GpoSourceException e)
        {
            Log.Warning("Could not list the GPOs of {Domain}: {Error}", domain.DisplayName, e.Message);
            summary.ListError = e.Message;
            return summary;
        }
        var lastFull = _store.LastFullCheckUtc(domain.Domain);
        // A full pass happens when forced, when no full check was ever recorded, or once
        // FullCheckEvery has passed. With the default of 24 h, a last full check 30 h ago gives a
        // full pass and one 23 h ago does not.
        var full = forceFull || lastFull is null || UtcNow() - lastFull.Value >= FullCheckEvery;
        var done = 0;
        var failuresInARow = 0;
        foreach (var gpo in gpos)
        {
            ct.ThrowIfCancellationRequested();
            // done counts the policies already started, fast-path ones included. With 400 listed
            // and the stop hit before the 12th, done is 11 and the message says 389 were not
            // checked.
            if (failuresInARow >= MaxConsecutiveFailures)
            {
                // The domain is gone: every remaining policy would fail the same, so don't try 400 times.
                summary.Aborted = $"Stopped after {failuresInARow} policies in a row could not be read; the remaining {gpos.Count - done} were not checked. Is the domain controller reachable?";
                Log.Warning("{Domain}: {Message}", domain.DisplayName, summary.Aborted);
                break;
            }
            // done is raised before the report, so progress counts from 1.
            progress?.Report($"{domain.DisplayName}: {++done} of {gpos.Count}  {gpo.Name}");
            var last = _store.Latest(domain.Domain, gpo.Id);
            // Fast path: the policy was not changed since we captured it, so we do not even ask for its settings.
            if (!full && last is { Deleted: false, GpoModifiedUtc: { } known } && gpo.ModifiedUtc is { } now && known == now)
            {
                summary.Outcomes.Add(new CaptureOutcome(gpo.Id, gpo.Name, CaptureKind.Unchanged, last.VersionId, null));
                continue;
            }
            var result = await CaptureOneAsync(domain, gpo, null, null, null, ct).ConfigureAwait(false);
            summary.Outcomes.Add(result);
            // A failure is only proof the DOMAIN is down when the domain itself refused; a damaged file or a full disk
            // says nothing about the other policies.
            if (result.Kind != CaptureKind.Failed) failuresInARow = 0;
            else if (result.FromDomain) failuresInARow++;
            // New outcomes are not listed because CaptureOneAsync approves first captures itself.
            if (result.Kind is CaptureKind.Changed or CaptureKind.Deleted) summary.Unreviewed.Add(result);
        }
        // Policies that are not in the domain any more were deleted.
        if (gpos.Count > 0 && summary.Aborted is null) // after an abort the list is incomplete: deleting is then a guess
        {
            var live = gpos.Select(g => g.Id).ToHashSet();
            foreach (var last in _store.LatestPerGpo(domain.Domain).Where(v => !v.Deleted && !live.Contains(v.GpoId)))
            {
                var result = MarkDeleted(domain, last);
                summary.Outcomes.Add(result);
                summary.Unreviewed.Add(result);
            }
        }
        // Only a full pass that ran to the end moves the date. An aborted or cancelled one is
        // repeated on the next run.
        if (full && summary.Aborted is null) _store.SetLastFullCheck(domain.Domain, UtcNow());
        // Damaged versions are only looked for on full passes, so on other passes Damaged stays
        // empty.
        if (full) summary.Damaged.AddRange(_store.DamagedVersions(domain.Domain));
        if (summary.Damaged.Count > 0)
            Log.Warning("{Domain}: {Count} saved version file(s) are damaged (unreadable meta.json) and were skipped: {Versions}",
                domain.DisplayName, summary.Damaged.Count, string.Join("; ", summary.Damaged.Take(10)));
        return summary;
    }

    /// <summary>Captures one policy: writes a version to the ledger only if the policy has really changed.</summary>
    public async Task<CaptureOutcome> CaptureOneAsync(DomainConfig domain, GpoInfo gpo, string? reason, string? approvedBy, string? note, CancellationToken ct)
    {
        // Only the three exception types below become a Failed outcome. Anything else,
        // cancellation included, goes to the caller.
        try
        {
            var xml = await _source.GetReportXmlAsync(domain.Domain, domain.Server, gpo.Id, ct).ConfigureAwait(false);
            var flat = ReportFlattener.Flatten(xml);
            var hash = ReportFlattener.Hash(flat);
            var latest = _store.Latest(domain.Domain, gpo.Id);
            // A deleted latest version never matches. A policy back under the same id always gets
            // a new version, even with equal settings.
            if (latest is { Deleted: false } && latest.ContentHash == hash)
            {
                // Settings are the same, but the policy may have been touched (name, owner, a link). Remember that too.
                if (latest.GpoModifiedUtc != gpo.ModifiedUtc) { latest.GpoModifiedUtc = gpo.ModifiedUtc; _store.Save(latest, _store.ReadReport(latest)); }
                return new CaptureOutcome(gpo.Id, gpo.Name, CaptureKind.Unchanged, latest.VersionId, null);
            }
            var versionId = _store.NewVersionId(domain.Domain, gpo.Id, UtcNow());
            var meta = new VersionMeta
            {
                VersionId = versionId, GpoId = gpo.Id, GpoName = gpo.Name, Domain = domain.Domain,
                CapturedUtc = UtcNow(), GpoModifiedUtc = gpo.ModifiedUtc, ContentHash = hash, SettingCount = flat.Count, Note = note ?? "",
            };
            // The backup goes into the new version's folder before anything is saved. If it
            // throws, no meta is written and the outcome is Failed.
            meta.BackupId = await _source.BackupAsync(domain.Domain, domain.Server, gpo.Id, _store.BackupFolder(meta), ct).ConfigureAwait(false);
            // The chain holds every policy that was ever seen; an earlier version may be there but damaged. If we then
            // capture the policy fresh we must say so, otherwise a recreated policy looks VERY reassuringly "First capture".
            var damaged = _store.DamagedVersions(domain.Domain, gpo.Id);
            // First only when there is no readable and no damaged earlier version.
            var first = latest is null && damaged.Count == 0;
            // A capture with an approver, as done by a rollback, gets no damaged-history note.
            if (damaged.Count > 0 && approvedBy is null)
                meta.Note = (meta.Note.Length > 0 ? meta.Note + " " : "")
                    + "Earlier saved version(s) of this policy are damaged and could not be read (" + string.Join(", ", damaged.Take(3)) + "); this one is NOT a first capture: check the history.";
            meta.Reason = reason ?? (first ? VersionReason.First : VersionReason.Changed);
            // An explicit approver wins, then a first capture approves itself as "GpoLedger (first
            // capture)". Everything else stays Unreviewed.
            if (approvedBy is not null) Approve(meta, approvedBy);
            else if (first) Approve(meta, "GpoLedger (first capture)");
            else
            {
                // Someone is supposed to look at this before it is trusted. Find out who did the change; no answer
                // ("nobody knows") still makes a capture.
                meta.Status = VersionStatus.Unreviewed;
                // The author is only looked up when the domain gives a modified date; a null
                // answer is stored as "".
                if (gpo.ModifiedUtc is { } mod)
                    meta.ChangedBy = await _source.FindChangedByAsync(domain.Domain, domain.Server, gpo.Id, mod, ct).ConfigureAwait(false) ?? "";
            }
            // Meta is saved last, so a failure at any earlier step leaves no half-written version.
            _store.Save(meta, xml);
            return new CaptureOutcome(gpo.Id, gpo.Name, first ? CaptureKind.New : CaptureKind.Changed, versionId, null);
        }
        catch (Exception e) when (e is GpoSourceException or InvalidDataException or IOException)
        {
            Log.Warning("Could not capture {Gpo} in {Domain}: {Error}", gpo.Name, domain.DisplayName, e.Message);
            // GpoSourceException is the only kind of failure that means the domain itself is not reachable; a damaged file
            // or a full disk says nothing about the other policies.
            return new CaptureOutcome(gpo.Id, gpo.Name, CaptureKind.Failed, null, e.Message) { FromDomain = e is GpoSourceException };
        }
    }

    /// <summary>
    /// Status, approver and time are always set together.
    /// </summary>
    private void Approve(VersionMeta meta, string by)
    {
        meta.Status = VersionStatus.Approved;
        meta.ApprovedBy = by;
        meta.ApprovedUtc = UtcNow();
    }

    /// <summary>A policy that was there before is gone: a 'deleted' version.</summary>
    private CaptureOutcome MarkDeleted(DomainConfig domain, VersionMeta last)
    {
        try
        {
            // BackupId stays null, so HasBackup is false and rollback refuses this marker.
            var versionId = _store.NewVersionId(domain.Domain, last.GpoId, UtcNow());
            // The report of the last version is reused, so no extra export of a policy that no longer exists.
            var meta = new VersionMeta
            {
                VersionId = versionId, GpoId = last.GpoId, GpoName = last.GpoName, Domain = domain.Domain, CapturedUtc = UtcNow(),
                ContentHash = last.ContentHash, SettingCount = last.SettingCount, Reason = VersionReason.Deleted, Status = VersionStatus.Unreviewed, Deleted = true,
            };
            _store.Save(meta, _store.ReadReport(last));
            return new CaptureOutcome(last.GpoId, last.GpoName, CaptureKind.Deleted, versionId, null);
        }
        catch (IOException e)
        {
            Log.Warning("Could not record the deletion of {Gpo}: {Error}", last.GpoName, e.Message);
            return new CaptureOutcome(last.GpoId, last.GpoName, CaptureKind.Failed, null, e.Message);
        }
    }
}
