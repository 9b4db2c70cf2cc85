using System.Text;
using GpoLedger.Core.Config;
using GpoLedger.Core.Model;
using GpoLedger.Core.Source;
using GpoLedger.Core.Store;
using Serilog;

namespace GpoLedger.Core.Engine;

/// <summary>What a rollback would do, computed against the domain as it is NOW.</summary>
public sealed class RollbackPlan
{
    /// <summary>
    /// Live and Changes describe the domain at the moment PlanAsync ran.
    /// </summary>
    public required DomainConfig Domain { get; init; }
    public required VersionMeta Target { get; init; }
    /// <summary>The policy as it is in the domain now; null when it is gone (and then the restore brings it back under its old id).</summary>
    public GpoInfo? Live { get; init; }
    /// <summary>Every setting difference between now and the target version (direction: now → target).</summary>
    public List<SettingChange> Changes { get; init; } = [];
    public List<string> Warnings { get; init; } = [];
    /// <summary>True when the policy already has exactly the settings of the target version: nothing to do.</summary>
    public bool NothingToDo => Live is not null && Changes.Count == 0;
}

public sealed record RollbackResult(bool Ok, string Message, string? BeforeVersionId = null, string? AfterVersionId = null);

/// <summary>
/// Puts a policy back to an earlier version. A rollback saves the current state first, then restores the backup,
/// and reads the policy back to check that the settings are really there.
/// </summary>
public sealed class RollbackService
{
    private readonly IGpoSource _source;
    private readonly LedgerStore _store;
    private readonly LedgerEngine _engine;
    public RollbackService(IGpoSource source, LedgerStore store, LedgerEngine engine)
    {
        _source = source;
        _store = store;
        _engine = engine;
    }

    public async Task<RollbackPlan> PlanAsync(DomainConfig domain, VersionMeta target, CancellationToken ct)
    {
        // It throws before any call to the domain when the target has no backup.
        RequireRestorable(target);
        var gpos = await _source.ListAsync(domain.Domain, domain.Server, ct).ConfigureAwait(false);
        var live = gpos.FirstOrDefault(g => g.Id == target.GpoId);
        var warnings = new List<string>();
        var targetFlat = ReportFlattener.Flatten(_store.ReadReport(target));
        List<SettingChange> changes;
        if (live is null)
        {
            // Diffing against an empty set lists every target setting as added.
            changes = ReportFlattener.Diff(new Dictionary<string, string>(), targetFlat);
            warnings.Add("This policy no longer exists in the domain. A rollback creates it again from the backup, with its old id. It will NOT be linked to anything until you link it.");
        }
        else
        {
            var now = ReportFlattener.Flatten(await _source.GetReportXmlAsync(domain.Domain, domain.Server, target.GpoId, ct).ConfigureAwait(false));
            changes = ReportFlattener.Diff(now, targetFlat);
            if (live.Name != target.GpoName)
                warnings.Add($"The policy is called '{live.Name}' now and '{target.GpoName}' in that version; the old name comes back.");
        }
        warnings.Add("Where the policy is linked is not changed. Domain controllers and computers pick up the restored settings after replication and their next policy refresh.");
        if (changes.Count > 0 && live is not null)
            warnings.Add("Try it first: 'Restore as a test copy' creates an unlinked copy you can apply to a test OU.");
        return new RollbackPlan { Domain = domain, Target = target, Live = live, Changes = changes, Warnings = warnings };
    }

    /// <summary>Imports the version as a NEW, unlinked policy. The known-good way to see a fix before applying it where it matters.</summary>
    public async Task<GpoInfo> CreateTestCopyAsync(DomainConfig domain, VersionMeta target, string user, CancellationToken ct)
    {
        RequireRestorable(target);
        // The name takes the first 17 characters of the version id, so a shorter id throws here.
        var name = $"{target.GpoName} (GpoLedger test copy {target.VersionId[..17]})";
        // RequireRestorable has checked HasBackup, so BackupId is not null.
        var id = await _source.ImportAsNewAsync(domain.Domain, domain.Server, _store.BackupFolder(target), target.BackupId!, name, ct).ConfigureAwait(false);
        _store.Audit(domain.Domain, new AuditEntry(DateTime.UtcNow, user, "Test copy created", target.GpoName, target.GpoId, target.VersionId, $"New policy '{name}' ({id}), not linked."));
        // The result is built here, not read back from the domain; both dates are this machine's
        // clock.
        return new GpoInfo(id, name, domain.Domain, DateTime.UtcNow, DateTime.UtcNow, "");
    }

    /// <summary>
    /// Order: name check, nothing-to-do check, lock, save the current state, audit, restore, read
    /// back, save the result, audit.
    /// </summary>
    public async Task<RollbackResult> ExecuteAsync(RollbackPlan plan, string typedName, string user, CancellationToken ct)
    {
        var target = plan.Target;
        RequireRestorable(target);
        // Both sides are trimmed and FormC-normalized, then compared ordinally, so case must match
        // and a null name never matches. This check and the next return before the lock, so a
        // refusal changes nothing.
        if (!NameMatches(typedName, target.GpoName))
            return new RollbackResult(false, "The name typed does not match the policy name. Nothing was changed.");
        if (plan.NothingToDo)
            return new RollbackResult(true, "The policy already has exactly these settings. Nothing was changed.");
        // A capture that starts after this one would refuse; but one that started earlier must not save the state we are about
        // to overwrite as if it were new.
        using var gate = _store.TryLockDomain(plan.Domain.Domain);
        if (gate is null)
            return new RollbackResult(false, "Another GpoLedger capture or rollback of this domain is running right now. Nothing was changed; try again in a minute.");
        string? beforeId = null;
        try
        {
            // When the policy is gone there is no current state to save, and beforeId stays null.
            if (plan.Live is not null)
            {
                // The state we are about to overwrite is a version of its own, so it stays readable in the history.
                var before = await _engine.CaptureOneAsync(plan.Domain, plan.Live, VersionReason.BeforeRollback, user, "Taken before the rollback to " + target.VersionId, ct).ConfigureAwait(false);
                if (before.Kind == CaptureKind.Failed)
                    return new RollbackResult(false, "The current state could not be saved first, so nothing was changed: " + before.Error);
                beforeId = before.VersionId;
            }
            // The start is only audited once the current state is saved, or when there was none to
            // save.
            _store.Audit(plan.Domain.Domain, new AuditEntry(DateTime.UtcNow, user, "Rollback started", target.GpoName, target.GpoId, target.VersionId, "Restoring backup " + target.BackupId + "."));
            await _source.RestoreAsync(plan.Domain.Domain, plan.Domain.Server, _store.BackupFolder(target), target.BackupId!, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is GpoSourceException or IOException)
        {
            _store.Audit(plan.Domain.Domain, new AuditEntry(DateTime.UtcNow, user, "Rollback failed", target.GpoName, target.GpoId, target.VersionId, e.Message));
            return new RollbackResult(false, (e is GpoSourceException ? "The domain refused the restore: " : "The rollback stopped: ") + e.Message +
                " The policy may be partly restored: check it in the history.", beforeId);
        }
        // Read it back: no green check before the policy is the one we meant to restore.
        GpoInfo? after = null;
        string? readBackProblem = null;
        try
        {
            var gpos = await _source.ListAsync(plan.Domain.Domain, plan.Domain.Server, ct).ConfigureAwait(false);
            // after is null both when listing fails and when the id is not in the list.
            after = gpos.FirstOrDefault(g => g.Id == target.GpoId);
        }
        catch (GpoSourceException e) { readBackProblem = e.Message; }
        string? afterId = null;
        // FormatId reads the first 17 characters as a UTC yyyyMMddHHmmssfff time and shows it as a
        // local short date. If they do not parse, it returns the id unchanged.
        var message = $"'{target.GpoName}' was restored to the version of {FormatId(target.VersionId)}.";
        if (after is null)
            message += " The policy could not be read back to check it" + (readBackProblem is null ? "." : ": " + readBackProblem);
        else
        {
            // This compares against the latest version, which is the one just saved. If the
            // restore changed nothing, the result is Unchanged and afterId equals beforeId.
            var result = await _engine.CaptureOneAsync(plan.Domain, after, VersionReason.Rollback, user, "Rolled back to " + target.VersionId, ct).ConfigureAwait(false);
            afterId = result.VersionId;
            var saved = result.VersionId is null ? null : _store.Read(plan.Domain.Domain, target.GpoId, result.VersionId);
            if (result.Kind == CaptureKind.Failed)
                message += " The result could not be saved to the ledger: " + result.Error;
            else if (saved is not null && saved.ContentHash != target.ContentHash)
                message += " WARNING: the settings read back differ from that version in some places; open the history to see where.";
        }
        _store.Audit(plan.Domain.Domain, new AuditEntry(DateTime.UtcNow, user, "Rollback done", target.GpoName, target.GpoId, target.VersionId, $"Before: {beforeId}. After: {afterId}."));
        // Ok is true whenever the restore call returned. Read-back and save problems are only
        // reported in the message.
        return new RollbackResult(true, message, beforeId, afterId);
    }

    /// <summary>Does the typed name match the policy name. Unicode form is normalized (a name can be stored differently because of accents).</summary>
    public static bool NameMatches(string? typed, string policyName)
        => string.Equals(typed?.Trim().Normalize(NormalizationForm.FormC), policyName.Normalize(NormalizationForm.FormC), StringComparison.Ordinal);

    private static void RequireRestorable(VersionMeta v)
    {
        if (v.Deleted || !v.HasBackup)
            throw new InvalidOperationException("This entry is a 'deleted' marker, it has no backup to restore. Pick the version before it.");
    }

    /// <summary>The version id, as a date everyone can read.</summary>
    public static string FormatId(string versionId)
        => DateTime.TryParseExact(versionId[..17], "yyyyMMddHHmmssfff", null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var utc)
            ? utc.ToLocalTime().ToString("g")
            : versionId;
}
