/*
 * Drives each gpoledger-cli command through CliApp.RunAsync against a throwaway TestDomain, which
 * copies the sample domain reports into a temp folder, points the data and domain environment
 * variables at it and sets the licence tier. Each test reads the exit code and the captured output
 * and error text. The tests expect 0 for success, 2 for a refused or malformed command, and 10
 * from capture when it leaves unapproved changes or damaged files. Changes in the domain are made
 * by editing or deleting report files between captures. Version ids come from the first word of
 * each history line, newest first.
 */
using GpoLedger.Core.Engine;

namespace GpoLedger.Tests;

/// <summary>Every gpoledger-cli command, through CliApp.RunAsync with LedgerApp.Create and the domain stand-in.</summary>
public class CliTests
{
    [Fact]
    public async Task Help_unknown_commands_and_bad_options()
    {
        using var t = new TestDomain();
        // With no arguments at all the CLI exits 2.
        Assert.Equal(2, (await t.Cli()).Code);
        var help = await t.Cli("--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("rollback-plan", help.Out);
        Assert.Contains("Unknown command 'bogus'", (await t.Cli("bogus")).Err);
        Assert.Contains("--gpo is required.", (await t.Cli("history")).Err);
        Assert.Contains("--html needs a value.", (await t.Cli("export", "--gpo", "Drive Maps", "--html")).Err);
        // A stray positional word after a command that takes none is rejected with exit 2 rather
        // than ignored.
        var stray = await t.Cli("list", "stray");
        Assert.Equal(2, stray.Code);
        Assert.Contains("Unexpected argument 'stray'", stray.Err);
    }

    [Fact]
    public async Task Free_edition_lists_and_exports_but_refuses_paid_commands()
    {
        // paid: false sets the free tier, so list and export may run and the other commands are
        // refused.
        using var t = new TestDomain(paid: false);
        var list = await t.Cli("list");
        Assert.Equal(0, list.Code);
        Assert.Equal(["Default Domain Policy", "Drive Maps", "Workstation Baseline"],
            list.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l[..50].Trim()));
        var html = Path.Combine(t.Root, "ddp.html");
        // The policy name is given in lower case, so export finds a policy by name without regard
        // to case.
        Assert.Equal(0, (await t.Cli("export", "--gpo", "default domain policy", "--html", html)).Code);
        Assert.Contains("MinimumPasswordLength", File.ReadAllText(html));
        foreach (var command in new[] { "capture", "history", "report" })
        {
            var refused = await t.Cli(command, "--gpo", "Drive Maps");
            Assert.Equal(2, refused.Code);
            Assert.Contains("needs a license or the free trial", refused.Err);
        }
        // The refused commands must not create a ledger folder; _own-domain is the ledger folder
        // used when no --domain is given.
        Assert.False(Directory.Exists(Path.Combine(t.Data, "Ledger", "_own-domain")));
    }

    [Fact]
    public async Task Capture_saves_new_changed_deleted_and_unchanged_policies()
    {
        using var t = new TestDomain();
        var first = await t.Cli("capture");
        Assert.Equal(0, first.Code);
        // The first capture stores all three sample policies as new.
        Assert.Contains("3 new, 0 changed, 0 deleted, 0 unchanged, 0 failed.", first.Out);

        // Changing one value and deleting the Drive Maps report makes the second capture see one
        // changed, one deleted and Default Domain Policy unchanged, and exit 10 flags the two
        // unapproved changes.
        t.Edit(TestDomain.Baseline, "<q2:Value>3</q2:Value>", "<q2:Value>4</q2:Value>");
        File.Delete(t.Report(TestDomain.DriveMaps));
        var second = await t.Cli("capture");
        Assert.Equal(10, second.Code);
        Assert.Contains("0 new, 1 changed, 1 deleted, 1 unchanged, 0 failed.", second.Out);
        Assert.Contains("NOT APPROVED: Workstation Baseline (Changed", second.Out);
        Assert.Contains("NOT APPROVED: Drive Maps (Deleted", second.Out);

        var history = (await t.Cli("history", "--gpo", "Workstation Baseline")).Out;
        // History names the account behind the change.
        Assert.Contains(@"CORP\alice.admin", history);
        foreach (var gpo in new[] { "Workstation Baseline", "Drive Maps" })
            Assert.Equal(0, (await t.Cli("approve", "--gpo", gpo, "--version", (await t.VersionIds(gpo))[0])).Code);
        // With both changes approved, a full capture exits 0, and it counts only two policies
        // unchanged because Drive Maps no longer exists in the domain.
        var full = await t.Cli("capture", "--full");
        Assert.Equal(0, full.Code);
        Assert.Contains("0 new, 0 changed, 0 deleted, 2 unchanged, 0 failed.", full.Out);
    }

    [Fact]
    public async Task History_is_newest_first_and_names_a_damaged_version()
    {
        using var t = new TestDomain();
        await t.CaptureAChange();
        var lines = (await t.Cli("history", "--gpo", "Workstation Baseline")).Out.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // One change on top of the first capture gives two versions, newest first.
        Assert.Equal(2, lines.Length);
        Assert.Contains("Changed", lines[0]);
        Assert.Contains("First capture", lines[1]);

        var ids = await t.VersionIds("Workstation Baseline");
        var gpoDir = Path.Combine(t.Data, "Ledger", "_own-domain", TestDomain.Baseline);
        // Corrupting the older version's meta.json and adding an empty version folder shows that
        // history marks the first as DAMAGED, skips the second, and still prints two lines.
        File.WriteAllText(Path.Combine(gpoDir, ids[1], "meta.json"), "{ not json");
        Directory.CreateDirectory(Path.Combine(gpoDir, "29991231000000000"));   // a capture that didn't finish
        var history = (await t.Cli("history", "--gpo", "Workstation Baseline")).Out.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, history.Length);
        Assert.StartsWith(ids[0], history[0]);
        Assert.Contains(ids[1] + "  DAMAGED", history[1]);

        var full = await t.Cli("capture", "--full");
        // A full capture finds the damaged file and exits 10 even though no policy changed.
        Assert.Equal(10, full.Code);
        Assert.Contains("1 saved version file(s) are damaged", full.Out);
    }

    [Fact]
    public async Task Diff_compares_the_last_two_chosen_versions_or_the_policy_now()
    {
        using var t = new TestDomain();
        await t.CaptureAChange();
        var ids = await t.VersionIds("Workstation Baseline");

        // Without --from and --to, diff compares the two newest versions, here the value 3 against
        // 4.
        var last = await t.Cli("diff", "--gpo", "Workstation Baseline");
        Assert.Contains("Changed  Computer / ExtensionData [Registry] / Extension / Policy [Configure Automatic Updates] / Numeric [Scheduled install time] / Value   3  ->  4", last.Out);
        Assert.Contains("1 difference(s).", last.Out);
        Assert.Contains("1 difference(s).", (await t.Cli("diff", "--gpo", "Workstation Baseline", "--from", ids[1], "--to", ids[0])).Out);
        // The newest version still matches the live report, so comparing it with live finds
        // nothing.
        Assert.Contains("0 difference(s).", (await t.Cli("diff", "--gpo", "Workstation Baseline", "--from", ids[0], "--to", "live")).Out);

        // Renaming a policy in the live report changes the bracketed name in every setting path
        // under it. Its settings therefore appear as removed and added rather than changed, and
        // the HTML counts each one.
        t.Edit(TestDomain.Baseline, "<q2:Name>Require a password when a computer wakes (plugged in)</q2:Name>", "<q2:Name>Allow standby states</q2:Name>");
        var html = Path.Combine(t.Root, "diff.html");
        var live = await t.Cli("diff", "--gpo", "Workstation Baseline", "--from", ids[0], "--to", "live", "--html", html);
        Assert.Contains("Added    Computer / ExtensionData [Registry] / Extension / Policy [Allow standby states] / State", live.Out);
        Assert.Contains("Removed  Computer / ExtensionData [Registry] / Extension / Policy [Require a password", live.Out);
        Assert.Contains("<h2>6 setting changes</h2>", File.ReadAllText(html));
    }

    [Fact]
    public async Task Approve_and_report_record_who_approved_what()
    {
        using var t = new TestDomain();
        await t.CaptureAChange();
        var id = (await t.VersionIds("Workstation Baseline"))[0];
        // An unknown version id is refused with exit 2, and the error repeats the id.
        var missing = await t.Cli("approve", "--gpo", "Workstation Baseline", "--version", "20000101000000000");
        Assert.Equal(2, missing.Code);
        Assert.Contains("No version '20000101000000000'", missing.Err);

        // The --note text is kept with the approval and shows up later in the report.
        var approve = await t.Cli("approve", "--gpo", "Workstation Baseline", "--version", id, "--note", "CHG-1042");
        Assert.Equal(0, approve.Code);
        Assert.Contains("Approved by " + LedgerApp.User, approve.Out);
        // The newest history line now shows the approval.
        Assert.Contains("Approved", (await t.Cli("history", "--gpo", "Workstation Baseline")).Out.Split('\n')[0]);

        var html = Path.Combine(t.Root, "report.html");
        Assert.Equal(0, (await t.Cli("report", "--days", "7", "--html", html)).Code);
        var report = File.ReadAllText(html);
        // The seven-day report covers the single change, which is already approved.
        Assert.Contains("1 change; 0 not yet approved", report);
        Assert.Contains("CHG-1042", report);
        Assert.Contains("<td>Approved</td><td>Workstation Baseline</td>", report);
    }

    [Fact]
    public async Task Rollback_plan_test_copy_and_rollback()
    {
        using var t = new TestDomain();
        await t.CaptureAChange();
        // Index 1 is the older version, the first capture, because history lists newest first.
        var first = (await t.VersionIds("Workstation Baseline"))[1];
        // The live value moves on to 5 without a capture, so live now differs from both saved
        // versions.
        t.Edit(TestDomain.Baseline, "<q2:Value>4</q2:Value>", "<q2:Value>5</q2:Value>");
        var changed = File.ReadAllText(t.Report(TestDomain.Baseline));

        var plan = await t.Cli("rollback-plan", "--gpo", "Workstation Baseline", "--version", first);
        Assert.Equal(0, plan.Code);
        Assert.Contains("A rollback would change 1 setting(s):", plan.Out);
        // The plan compares live with the chosen version: 5 now, 3 after.
        Assert.Contains("now: 5   after: 3", plan.Out);

        var copy = await t.Cli("test-copy", "--gpo", "Workstation Baseline", "--version", first);
        Assert.Equal(0, copy.Code);
        // The test copy appears as a new policy, named after the original plus the first 17
        // characters of the version id.
        Assert.Contains($"Workstation Baseline (GpoLedger test copy {first[..17]})", (await t.Cli("list")).Out);

        // The confirmation must match the policy name exactly, case included. A mismatch leaves
        // both the live report and the number of versions untouched.
        var wrong = await t.Cli("rollback", "--gpo", "Workstation Baseline", "--version", first, "--confirm", "workstation baseline");
        Assert.Equal(2, wrong.Code);
        Assert.Contains("does not match", wrong.Err);
        Assert.Equal(changed, File.ReadAllText(t.Report(TestDomain.Baseline)));
        Assert.Equal(2, (await t.VersionIds("Workstation Baseline")).Length);

        var done = await t.Cli("rollback", "--gpo", "Workstation Baseline", "--version", first, "--confirm", "Workstation Baseline");
        Assert.Equal(0, done.Code);
        Assert.DoesNotContain("WARNING", done.Out);
        Assert.Contains("<q2:Value>3</q2:Value>", File.ReadAllText(t.Report(TestDomain.Baseline)));
        var history = (await t.Cli("history", "--gpo", "Workstation Baseline")).Out.Split('\n');
        // A rollback adds two versions. The older is a capture of the state before the rollback;
        // the newest is the rollback itself, already approved.
        Assert.Contains("Rollback ", history[0]);
        Assert.Contains("Approved", history[0]);
        Assert.Contains("Before rollback", history[1]);
    }

    [Fact]
    public async Task A_deleted_policy_comes_back_from_the_version_before_its_marker()
    {
        using var t = new TestDomain();
        await t.Cli("capture");
        File.Delete(t.Report(TestDomain.DriveMaps));
        await t.Cli("capture");
        var ids = await t.VersionIds("Drive Maps");
        // The newest Drive Maps version is the deleted marker, so it cannot be a rollback target.
        var marker = await t.Cli("rollback-plan", "--gpo", "Drive Maps", "--version", ids[0]);
        Assert.Equal(2, marker.Code);
        Assert.Contains("'deleted' marker", marker.Err);

        // The version before the marker can be a target. Its plan says the policy is gone, and the
        // rollback brings its report file back.
        Assert.Contains("no longer exists in the domain", (await t.Cli("rollback-plan", "--gpo", "Drive Maps", "--version", ids[1])).Out);
        Assert.Equal(0, (await t.Cli("rollback", "--gpo", "Drive Maps", "--version", ids[1], "--confirm", "Drive Maps")).Code);
        Assert.True(File.Exists(t.Report(TestDomain.DriveMaps)));
        Assert.Contains("Rollback", (await t.Cli("history", "--gpo", "Drive Maps")).Out.Split('\n')[0]);
    }

    [Fact]
    public async Task A_domain_or_policy_that_is_not_there()
    {
        using var t = new TestDomain();
        var capture = await t.Cli("capture", "--domain", "nowhere.example");
        Assert.Equal(2, capture.Code);
        // The error text from the domain tool is passed on inside the message.
        Assert.Contains("Could not read the domain: Get-GPO : The specified domain nowhere.example either does not exist or could not be contacted.", capture.Err);
        Assert.Contains("The domain said: Get-GPO : The specified domain", (await t.Cli("list", "--domain", "nowhere.example")).Err);
        // An unknown policy is reported differently by export, which asks the domain, and by
        // history, which asks the ledger.
        Assert.Contains("No policy called 'Nope' in the domain.", (await t.Cli("export", "--gpo", "Nope", "--html", "x.html")).Err);
        Assert.Contains("The ledger has no policy called 'Drive Maps'", (await t.Cli("history", "--gpo", "Drive Maps")).Err);
    }

    [Fact]
    public async Task A_capture_is_refused_while_the_domain_is_locked()
    {
        using var t = new TestDomain();
        // While the domain lock is held in this block, a second TryLockDomain returns null and
        // capture exits 2. Once the lock is disposed, capture runs again.
        using (LedgerApp.Create().Store.TryLockDomain(""))
        {
            Assert.Null(LedgerApp.Create().Store.TryLockDomain(""));
            var refused = await t.Cli("capture");
            Assert.Equal(2, refused.Code);
            Assert.Contains("Another GpoLedger capture or rollback of this domain is running", refused.Err);
        }
        Assert.Equal(0, (await t.Cli("capture")).Code);
    }

    [Fact]
    public async Task The_plan_refuses_a_domain_past_its_limit()
    {
        // A maxDomains value gives the Licensed tier with that domain limit, here one.
        using var t = new TestDomain(maxDomains: "1");
        Assert.Equal(0, (await t.Cli("capture", "--domain", "corp.example.com")).Code);
        // The ledger matches domain names without regard to case, so the upper-case name counts as
        // the same domain.
        Assert.Equal(0, (await t.Cli("history", "--domain", "CORP.EXAMPLE.COM", "--gpo", "Drive Maps")).Code);
        // A capture without --domain would add the own domain as a second one, which is past the
        // limit.
        var refused = await t.Cli("capture");
        Assert.Equal(2, refused.Code);
        Assert.Contains("Your plan covers 1 Active Directory domain and the ledger already holds 1.", refused.Err);
    }

    [Fact]
    public async Task License_commands_are_refused_by_the_licensing_server()
    {
        using var t = new TestDomain(paid: false);
        var status = await t.Cli("license", "status");
        Assert.Equal(0, status.Code);
        Assert.Contains("Free edition", status.Out);
        // A malformed address is refused with exit 2.
        var badEmail = await t.Cli("license", "trial", "not-an-email");
        Assert.Equal(2, badEmail.Code);
        Assert.Contains("'not-an-email' is not a valid email address.", badEmail.Err);
        // A well-formed address reaches the licensing server, which refuses the trial here.
        Assert.Contains("refused the 7-day trial", (await t.Cli("license", "trial", "admin@corp.example.com")).Err);
        Assert.Contains("is not a valid email address", (await t.Cli("license", "activate", "ABCD-1234", "admin@")).Err);
        var activate = await t.Cli("license", "activate", "ABCD-1234", "admin@corp.example.com");
        Assert.Equal(2, activate.Code);
        Assert.Contains("refused to activate", activate.Err);
        // A trial request with no address prints the usage text.
        Assert.Contains("Use: license status", (await t.Cli("license", "trial")).Err);
        // After the refused requests, the edition is still free.
        Assert.Contains("Free edition", (await t.Cli("license", "status")).Out);
    }
}
