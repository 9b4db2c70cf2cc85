using SOLMEVIO.Tools;

namespace GpoLedger.Core.Licensing;

/// <summary>
/// How many Active Directory domains a license covers. A licensed edition is limited
/// by its <c>maxDomains</c> claim; any other tier, a blank claim or "unlimited" means
/// no limit, and an unreadable claim falls back to <see cref="DefaultLimit"/>.
/// </summary>
public static class DomainPlan
{
    public const string FeatureName = "maxDomains";

    /// <summary>Fallback when a licensed edition's limit claim can't be read as a positive number.</summary>
    public const int DefaultLimit = 1;

    /// <summary>Pure mapping, no disk reads, so the rule can be unit-tested directly.</summary>
    public static int? LimitFor(AppLicenseTier tier, string? feature)
    {
        // Any tier other than Licensed gets no limit, whatever the claim says.
        if (tier != AppLicenseTier.Licensed)
            return null;
        if (string.IsNullOrWhiteSpace(feature))
            return null;
        if (feature.Trim().Equals("unlimited", StringComparison.OrdinalIgnoreCase))
            return null;
        // int.TryParse accepts surrounding whitespace, so " 5 " gives 5. "0", "-2" or "five" give
        // DefaultLimit, which is 1.
        return int.TryParse(feature, out var n) && n > 0 ? n : DefaultLimit;
    }

    /// <summary>The limit the running license allows — <c>null</c> means no limit.</summary>
    public static int? Current()
        => LimitFor(AppLicense.Core.Tier, SOLMEVIO.Tools.LicenseManager.GetFeature(FeatureName));

    /// <summary>
    /// The plan's answer to something trying to put <paramref name="domain"/> in
    /// the ledger: <c>null</c> if it may, otherwise the human reason. A domain the
    /// ledger already holds is always allowed.
    /// </summary>
    public static string? Problem(int? limit, Store.LedgerStore store, string domain)
    {
        // Example: with a limit of 2 and two domains held, a new third domain gives 3 > 2 and is
        // refused. A domain already held passes even if a downgrade left more than 2.
        if (limit is { } n && !store.HasDomain(domain) && store.DomainCount() + 1 > n)
            return $"Your plan covers {n} Active Directory domain{(n == 1 ? "" : "s")} and " +
                   $"the ledger already holds {store.DomainCount()}. Remove a domain from the " +
                   $"ledger, or upgrade at {AppLicense.PurchaseUrl}.";
        return null;
    }

    /// <summary>Pure form: checks a count of listed domains against the limit.</summary>
    public static string? Problem(int? limit, int domains)
        => limit is { } n && domains > n
            ? $"Your plan covers {n} Active Directory domain{(n == 1 ? "" : "s")} and " +
              $"{domains} are listed. Remove some, or upgrade at {AppLicense.PurchaseUrl}."
            : null;
}
