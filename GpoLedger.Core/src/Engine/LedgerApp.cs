using GpoLedger.Core.Config;
using GpoLedger.Core.Licensing;
using GpoLedger.Core.Model;
using GpoLedger.Core.Source;
using GpoLedger.Core.Store;

namespace GpoLedger.Core.Engine;

/// <summary>
/// Composition root for the app: holds the wired source, store, engine and rollback
/// service.
/// </summary>
public sealed class LedgerApp
{
    public IGpoSource Source { get; }
    public LedgerStore Store { get; }
    public LedgerEngine Engine { get; }
    public RollbackService Rollback { get; }

    /// <summary>
    /// The engine and rollback service receive these same instances, so all four properties act on
    /// one source and one store.
    /// </summary>
    public LedgerApp(IGpoSource source, LedgerStore store)
    {
        Source = source;
        Store = store;
        // Must be built before Rollback, which takes this engine.
        Engine = new LedgerEngine(source, store);
        Rollback = new RollbackService(source, store, Engine);
    }

    /// <summary>The default wiring: PowerShell-backed source and the ledger in its standard folder.</summary>
    public static LedgerApp Create()
        => new LedgerApp(new PowerShellGpoSource(), new LedgerStore(Paths.LedgerDir));

    /// <summary>The one place the trial-vs-licensed gate is decided — UI and CLI both read this instead of calling <see cref="AppLicense.IsPaidEdition"/> directly, so the rule can't drift.</summary>
    public static bool Paid => AppLicense.IsPaidEdition;

    /// <summary><c>DOMAIN\user</c> of the account running the app.</summary>
    public static string User => Environment.UserDomainName + "\\" + Environment.UserName;

    /// <summary>The domains the ledger is allowed to keep under the current plan.
    /// Listed in the order they were given, so the domain you already had is
    /// the one that survives a downgrade rather than whichever sorts first.</summary>
    public static IEnumerable<DomainConfig> AllowedDomains(IEnumerable<DomainConfig> domains)
        => AllowedDomains(domains, DomainPlan.Current());

    /// <summary>The pure form the UI computes its "will be dropped" preview from.</summary>
    public static IEnumerable<DomainConfig> AllowedDomains(IEnumerable<DomainConfig> domains, int? limit)
        => domains.Take(limit ?? int.MaxValue);

    /// <summary>Whether collecting from <paramref name="domain"/> is inside the plan, given the domains already configured in this pass.</summary>
    public static bool IsAllowed(DomainConfig domain, IReadOnlyCollection<DomainConfig> configured, int? limit)
        => configured.All(c => c.Id != domain.Id) || AllowedDomains(configured, limit).Any(c => c.Id == domain.Id);

    /// <summary>The latest version of each GPO in <paramref name="domain"/> whose status is still unreviewed. Read-only.</summary>
    public List<VersionMeta> UnreviewedNow(string domain)
        => Store.LatestPerGpo(domain).Where(v => v.Status == VersionStatus.Unreviewed).ToList();
}
