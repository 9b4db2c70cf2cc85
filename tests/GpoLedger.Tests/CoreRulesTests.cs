/*
 * Checks the rules under the CLI jobs directly. These are how ReportFlattener turns a policy
 * report into keyed settings, hashes and diffs, and how DomainPlan and LedgerApp limit the number
 * of domains. They also cover how SettingsStore handles a damaged settings file and how
 * AutoTicketLogging picks its key.
 */
using GpoLedger.Core.Config;
using GpoLedger.Core.Engine;
using GpoLedger.Core.Licensing;
using GpoLedger.Core.Logging;
using GpoLedger.Core.Model;
using SOLMEVIO.Tools;

namespace GpoLedger.Tests;

/// <summary>The rules under the jobs: how a report becomes settings, the plan, the settings file, the error-report key.</summary>
public class CoreRulesTests
{
    /// <summary>
    /// The report carries ReadTime, VersionDirectory and LinksTo, which change on every read or
    /// link and must not count as settings.
    /// </summary>
    private const string Report = """
        <GPO xmlns="http://www.microsoft.com/GroupPolicy/Settings" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">
          <Name>P</Name><ReadTime>2026-01-01T00:00:00Z</ReadTime>
          <Computer><VersionDirectory>3</VersionDirectory>
            <Policy><Name>Autoplay</Name><State>Enabled</State></Policy>
            <Policy><Name>Sleep</Name><CheckBox State="Enabled"><Name>Wake</Name></CheckBox></Policy>
            <Item><Key>K1</Key></Item><Option>a</Option><Option>b</Option>
          </Computer>
          <LinksTo><SOMPath>corp</SOMPath></LinksTo>
        </GPO>
        """;

    [Fact]
    public void A_report_flattens_to_keyed_settings_without_its_metadata()
    {
        // Paths join element names with " / ". A Policy is named by its Name and an Item by its
        // Key, in brackets. Attributes follow @, and repeated unnamed siblings such as the two
        // Options are numbered [#n].
        var flat = ReportFlattener.Flatten(Report);
        Assert.Equal("Enabled", flat["Computer / Policy [Autoplay] / State"]);
        Assert.Equal("Enabled", flat["Computer / Policy [Sleep] / CheckBox [Wake]@State"]);
        Assert.Equal("K1", flat["Computer / Item [K1] / Key"]);
        Assert.Equal("b", flat["Computer / Option [#2]"]);
        Assert.DoesNotContain(flat.Keys, k => k.Contains("ReadTime") || k.Contains("VersionDirectory") || k.Contains("LinksTo"));

        // Moving the read time and the link target leaves the hash unchanged.
        var reread = Report.Replace("2026-01-01T00:00:00Z", "2026-12-13T10:00:00Z").Replace("<SOMPath>corp", "<SOMPath>other");
        Assert.Equal(ReportFlattener.HashOfReport(Report), ReportFlattener.HashOfReport(reread));
        // Dropping Option a leaves a single Option, which then has no index. Its path becomes
        // "Computer / Option" and shows as added, while both numbered paths show as removed, even
        // though b itself is unchanged.
        var changes = ReportFlattener.DiffReports(Report, Report.Replace("<Option>a</Option>", "").Replace("<State>Enabled</State>", "<State>Disabled</State>"));
        Assert.Equal([(ChangeKind.Added, "Computer / Option"), (ChangeKind.Removed, "Computer / Option [#1]"), (ChangeKind.Removed, "Computer / Option [#2]"),
            (ChangeKind.Changed, "Computer / Policy [Autoplay] / State")], changes.Select(c => (c.Kind, c.Path)));
        // A report that declares a DTD entity is rejected with InvalidDataException rather than
        // expanded.
        Assert.Throws<InvalidDataException>(() => ReportFlattener.Flatten("<!DOCTYPE x [<!ENTITY e 'x'>]><GPO>&e;</GPO>"));
    }

    [Fact]
    public void The_plan_limits_only_a_licensed_edition_and_keeps_the_first_domains()
    {
        // The trial has no limit whatever the value. For a licensed edition, whitespace is
        // trimmed, "unlimited" means no limit, and text that is not a number falls back to
        // DefaultLimit.
        Assert.Null(DomainPlan.LimitFor(AppLicenseTier.Trial, "1"));
        Assert.Null(DomainPlan.LimitFor(AppLicenseTier.Licensed, " unlimited "));
        Assert.Equal(5, DomainPlan.LimitFor(AppLicenseTier.Licensed, " 5 "));
        Assert.Equal(DomainPlan.DefaultLimit, DomainPlan.LimitFor(AppLicenseTier.Licensed, "five"));
        Assert.Null(DomainPlan.Problem(2, 2));
        Assert.Contains("Your plan covers 2 Active Directory domains and 3 are listed.", DomainPlan.Problem(2, 3));

        var domains = new[] { new DomainConfig { Domain = "a" }, new DomainConfig { Domain = "b" }, new DomainConfig { Domain = "c" } };
        // The limit keeps the first domains in list order, so the third one is not allowed, while
        // a domain not in the list is allowed.
        Assert.Equal(["a", "b"], LedgerApp.AllowedDomains(domains, 2).Select(d => d.Domain));
        Assert.False(LedgerApp.IsAllowed(domains[2], domains, 2));
        Assert.True(LedgerApp.IsAllowed(new DomainConfig { Domain = "new" }, domains, 2));
    }

    [Fact]
    public void A_damaged_settings_file_is_moved_aside_and_the_defaults_load()
    {
        using var t = new TestDomain(paid: false);
        var path = Path.Combine(t.Data, "settings.json");
        SettingsStore.Save(new AppSettings { Domains = [new DomainConfig { Domain = "corp.example.com", Server = "dc1" }] }, path);
        Assert.Equal("dc1", SettingsStore.Load(path).Domains.Single().Server);

        // Truncated JSON makes Load move the file aside to .damaged and return defaults with no
        // domains.
        File.WriteAllText(path, "{ \"Domains\": [");
        Assert.Empty(SettingsStore.Load(path).Domains);
        Assert.True(File.Exists(path + ".damaged"));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Only_a_key_that_looks_like_one_turns_error_reports_on()
    {
        // A trimmed environment key wins over the embedded one, but an unfilled $(AutoTicketKey)
        // placeholder does not, and a bare prefix gives no key.
        Assert.Equal("at_env", AutoTicketLogging.ResolveKey("at_embedded", " at_env "));
        Assert.Equal("at_embedded", AutoTicketLogging.ResolveKey("at_embedded", "$(AutoTicketKey)"));
        Assert.Null(AutoTicketLogging.ResolveKey("at_", null));
        // A value that does not look like a key leaves error reporting off.
        AutoTicketLogging.AddAutoTicket(new Serilog.LoggerConfiguration(), "GpoLedger", "1.0.0", null, "not-a-key", null, out var added);
        Assert.False(added);
    }
}
