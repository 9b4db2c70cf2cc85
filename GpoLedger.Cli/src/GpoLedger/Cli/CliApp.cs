/*
 * Turns a command line into one ledger operation and an exit code (0 ok, 2 error, 10 unapproved
 * changes). RunAsync prints usage, initializes the license, sends the license subcommand off
 * before option parsing, builds a DomainConfig from --domain and --server, then runs the license
 * and domain-plan checks and dispatches to one handler per command. Handlers read the shared
 * options dictionary. They resolve a policy with LedgerGpo or FindLiveAsync and a version with
 * Pick, which throw ArgumentException on bad input. RunAsync turns that and the other listed
 * exception types into exit code 2 through Fail, and lets any other exception reach its caller.
 */
using GpoLedger.Core.Config;
using GpoLedger.Core.Engine;
using GpoLedger.Core.Licensing;
using GpoLedger.Core.Model;
using GpoLedger.Core.Reporting;
using GpoLedger.Core.Source;

namespace GpoLedger.Cli;

/// <summary>Command line front end for scripts and scheduled tasks. Exit codes: 0 ok, 2 error, 10 capture found unapproved changes.</summary>
public static class CliApp
{
    /// <summary>
    /// Help text, printed both on an explicit help request and when no arguments are given.
    /// </summary>
    public const string Usage = """
GpoLedger command line   (every command accepts --domain <dns name> and --server <domain controller>; both optional)

  gpoledger-cli list                                         Lists the domain's policies.
  gpoledger-cli export --gpo <name> --html <file>            Saves a policy's current settings as an HTML page. (free)
  gpoledger-cli capture [--full]                             Saves a new version of every policy that changed. Exit code 10 = unapproved changes.
  gpoledger-cli history --gpo <name>                         Lists the saved versions of a policy.
  gpoledger-cli diff --gpo <name> [--from <version>] [--to <version|live>] [--html <file>]
                                                             Settings that differ (default: the last two versions).
  gpoledger-cli approve --gpo <name> --version <id> [--note <text>]
  gpoledger-cli report [--days 30] --html <file>             Change log of the domain and the audit trail.
  gpoledger-cli rollback-plan --gpo <name> --version <id>    Shows what a rollback would change. Changes nothing.
  gpoledger-cli test-copy --gpo <name> --version <id>        Restores that version into a NEW, unlinked policy to try it first.
  gpoledger-cli rollback --gpo <name> --version <id> --confirm <exact policy name>
  gpoledger-cli license status | trial <email> | activate <key> <email>
""";

    /// <summary>
    /// Settable so a caller can supply its own LedgerApp; it is called only after the command name
    /// and license checks pass, so unknown or unlicensed commands never create an app.
    /// </summary>
    public static Func<LedgerApp> AppFactory { get; set; } = LedgerApp.Create;

    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error, CancellationToken ct = default)
    {
        // No arguments prints the same text but returns 2, so a script that forgot the command
        // sees a failure; an explicit help request returns 0.
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help")
        {
            output.WriteLine(Usage);
            return args.Length == 0 ? 2 : 0;
        }
        try
        {
            // Runs before every command, including the license subcommand below.
            AppLicense.Initialize();
            var command = args[0].ToLowerInvariant();
            // The license subcommand has positional arguments such as the key and email, which
            // Options would reject as unexpected, so it is routed before option parsing.
            if (command == "license") return await LicenseAsync(args[1..], output, error);

            // Missing --domain or --server become empty strings in the config rather than errors.
            var options = Options(args[1..]);
            var domain = new DomainConfig
            {
                Domain = options.GetValueOrDefault("domain", ""),
                Server = options.GetValueOrDefault("server", ""),
            };
            // The name is checked before the license check, so a mistyped command reports "Unknown
            // command" instead of asking for a license.
            if (command is not ("list" or "diff" or "export" or "report" or "capture" or "history"
                    or "approve" or "rollback-plan" or "test-copy" or "rollback"))
                return Fail(error, $"Unknown command '{args[0]}'.");
            // Every command except list and export needs a license.
            if (command is not ("list" or "export") && !LedgerApp.Paid)
                return Fail(error, "This command needs a license or the free trial: gpoledger-cli license trial <email>");

            var app = AppFactory();
            if (command is not ("list" or "export"))
            {
                // Only licensed commands are checked against the domain plan; any non-null text
                // from Problem is shown as the error and stops the command.
                var planProblem = DomainPlan.Problem(DomainPlan.Current(), app.Store, domain.Domain);
                if (planProblem != null) return Fail(error, planProblem);
            }
            // Each handler returns its own exit code; only capture can return 10.
            return command switch
            {
                "list" => await ListAsync(app, domain, output, ct),
                "export" => await ExportAsync(app, domain, options, output, ct),
                "capture" => await CaptureAsync(app, domain, options, output, error, ct),
                "history" => History(app, domain, options, output),
                "diff" => await DiffAsync(app, domain, options, output, ct),
                "approve" => Approve(app, domain, options, output),
                "report" => Report(app, domain, options, output),
                "rollback-plan" => await PlanAsync(app, domain, options, output, ct),
                "test-copy" => await TestCopyAsync(app, domain, options, output, ct),
                "rollback" => await RollbackAsync(app, domain, options, output, error, ct),
                _ => Fail(error, $"Unknown command '{args[0]}'."),
            };
        }
        catch (ArgumentException ex) { return Fail(error, ex.Message); }
        catch (GpoSourceException ex) { return Fail(error, "The domain said: " + ex.Message); }
        catch (InvalidOperationException ex) { return Fail(error, ex.Message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        { return Fail(error, ex.Message); }
    }

    /// <summary>
    /// Always returns 2, so argument errors, domain errors and failed checks all share one exit
    /// code.
    /// </summary>
    private static int Fail(TextWriter error, string message)
    {
        error.WriteLine(message);
        error.WriteLine("Run 'gpoledger-cli help' for the commands.");
        return 2;
    }

    /// <summary>--name value pairs; --full is a switch. Anything that is not an option name is an error.</summary>
    public static Dictionary<string, string> Options(string[] args)
    {
        // Keys ignore case, so --GPO and --gpo are the same option; a repeated option keeps its
        // last value.
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            // Example: ["--gpo", "Default", "--full"] gives gpo=Default and full=1, while
            // ["--full", "x"] throws on "x".
            if (!args[i].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException($"Unexpected argument '{args[i]}'.");
            var name = args[i][2..];
            // --full is the only switch; it stores "1" and callers test it with ContainsKey.
            if (name == "full") { options[name] = "1"; continue; }
            // A name with nothing after it throws.
            if (i + 1 >= args.Length) throw new ArgumentException($"--{name} needs a value.");
            // The next argument is taken as the value without checking it, so "--note --x" stores
            // "--x" as the note; ++i then skips it.
            options[name] = args[++i];
        }
        return options;
    }

    /// <summary>
    /// Rejects both an absent option and one whose value is empty or whitespace.
    /// </summary>
    private static string Need(Dictionary<string, string> o, string name) =>
        o.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v) ? v : throw new ArgumentException($"--{name} is required.");

    /// <summary>
    /// Searches only the policies the domain lists now, matching the name without case, so a policy
    /// deleted from the domain cannot be found here.
    /// </summary>
    private static async Task<GpoInfo> FindLiveAsync(LedgerApp app, DomainConfig d, string name, CancellationToken ct) =>
        (await app.Source.ListAsync(d.Domain, d.Server, ct)).FirstOrDefault(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"No policy called '{name}' in the domain.");

    /// <summary>
    /// A null from Read, for an unknown version id, becomes an error that points to the history
    /// command.
    /// </summary>
    private static VersionMeta Pick(LedgerApp app, DomainConfig d, Guid id, string versionId) =>
        app.Store.Read(d.Domain, id, versionId) ?? throw new ArgumentException($"No version '{versionId}' of that policy (see: history).");

    /// <summary>The policy's ledger id: deleted policies are looked up by name in the ledger.</summary>
    private static Guid LedgerGpo(LedgerApp app, DomainConfig d, string name) =>
        (app.Store.LatestPerGpo(d.Domain).OrderBy(v => v.Deleted)
            .FirstOrDefault(v => v.GpoName.Equals(name, StringComparison.OrdinalIgnoreCase))
         ?? throw new ArgumentException($"The ledger has no policy called '{name}'. Run: capture")).GpoId;

    private static async Task<int> ListAsync(LedgerApp app, DomainConfig d, TextWriter output, CancellationToken ct)
    {
        // Sorted by name in the current culture, ignoring case; a policy without a modified time
        // prints an empty date column.
        foreach (var g in (await app.Source.ListAsync(d.Domain, d.Server, ct)).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
            output.WriteLine($"{g.Name,-50} {g.ModifiedUtc?.ToLocalTime():g}  {g.Status}");
        return 0;
    }

    // --- the commands that answer what is in the domain -------------------------------------------------------

    private static async Task<int> ExportAsync(LedgerApp app, DomainConfig d, Dictionary<string, string> o, TextWriter output, CancellationToken ct)
    {
        // Export needs no ledger: it reads the policy's report XML straight from the domain and
        // flattens it into settings.
        var g = await FindLiveAsync(app, d, Need(o, "gpo"), ct);
        var settings = ReportFlattener.Flatten(await app.Source.GetReportXmlAsync(d.Domain, d.Server, g.Id, ct));
        // Need checks --html here, so the plain indexer two lines down cannot miss; a missing
        // --html is only found after the domain has been read.
        File.WriteAllText(Need(o, "html"), Reports.SettingsHtml(g.Name, g.Domain, settings));
        output.WriteLine($"Saved {settings.Count} values of '{g.Name}' to {o["html"]}");
        return 0;
    }

    private static async Task<int> CaptureAsync(LedgerApp app, DomainConfig d, Dictionary<string, string> o,
        TextWriter output, TextWriter error, CancellationToken ct)
    {
        // --full is passed through as a flag to the engine's capture.
        var s = await app.Engine.CaptureAsync(d, o.ContainsKey("full"), null, ct);
        if (s.ListError != null)
        {
            // An enum failure or bad credentials must not look like "nothing changed" to a script.
            error.WriteLine("Could not read the domain: " + s.ListError);
            return 2;
        }
        // The counts print even when some policies failed; each failure is then listed on the
        // error stream.
        output.WriteLine($"{s.Count(CaptureKind.New)} new, {s.Count(CaptureKind.Changed)} changed, {s.Count(CaptureKind.Deleted)} deleted, {s.Count(CaptureKind.Unchanged)} unchanged, {s.Count(CaptureKind.Failed)} failed.");
        foreach (var f in s.Outcomes.Where(x => x.Kind == CaptureKind.Failed))
            error.WriteLine($"  could not read '{f.GpoName}': {f.Error}");
        foreach (var u in s.Unreviewed)
            output.WriteLine($"  NOT APPROVED: {u.GpoName} ({u.Kind}, version {u.VersionId})");
        // An abort only adds a warning here; the exit code comes from NeedsAttention alone.
        if (s.Aborted != null) output.WriteLine("  WARNING: " + s.Aborted);
        if (s.Damaged.Count > 0)
        {
            output.WriteLine($"  WARNING: {s.Damaged.Count} saved version file(s) are damaged (unreadable meta.json) and were skipped, so those versions are missing from the history:");
            // At most ten damaged paths are listed, while the count above gives the total.
            foreach (var path in s.Damaged.Take(10)) output.WriteLine("    " + path);
            output.WriteLine("  Restore the file from a backup, or delete that version folder in the ledger if you do not need it.");
        }
        // 10 lets a script tell unapproved changes apart from a clean run (0) and from failures
        // (2).
        return s.NeedsAttention ? 10 : 0;
    }

    private static int History(LedgerApp app, DomainConfig d, Dictionary<string, string> o, TextWriter output)
    {
        // Resolved through the ledger, so policies already deleted from the domain still have a
        // history.
        var id = LedgerGpo(app, d, Need(o, "gpo"));
        // The store's list is reversed, so its last entry, the one diff treats as newest, prints
        // first; an empty ChangedBy prints "unknown".
        foreach (var v in app.Store.Versions(d.Domain, id).AsEnumerable().Reverse())
            output.WriteLine($"{v.VersionId}  {v.CapturedUtc.ToLocalTime():g}  {v.Reason,-22} {v.Status,-10} {(v.ChangedBy.Length > 0 ? v.ChangedBy : "unknown")}");
        // Damaged versions are listed after the readable ones, since they have no metadata to sort
        // by.
        foreach (var path in app.Store.DamagedVersions(d.Domain, id))
            output.WriteLine(path + "  DAMAGED: meta.json cannot be read, this version is missing from the history.");
        return 0;
    }

    private static async Task<int> DiffAsync(LedgerApp app, DomainConfig d, Dictionary<string, string> o, TextWriter output, CancellationToken ct)
    {
        var id = LedgerGpo(app, d, Need(o, "gpo"));
        var versions = app.Store.Versions(d.Domain, id);
        if (versions.Count == 0) throw new ArgumentException("No versions yet.");
        // Without --from the baseline is the second-to-last version. Example: with v1, v2 and v3
        // and no options, from is v2 and to is v3; with a single version, from is null.
        var from = o.TryGetValue("from", out var fromId) ? Pick(app, d, id, fromId) : versions.Count > 1 ? versions[^2] : null;
        VersionMeta to;
        string reportXml;
        // "live" compares against the domain's current report. The newest saved version stands in
        // as the to metadata that the HTML labels use.
        if (o.TryGetValue("to", out var toId) && toId.Equals("live", StringComparison.OrdinalIgnoreCase))
        {
            to = versions[^1];
            reportXml = await app.Source.GetReportXmlAsync(d.Domain, d.Server, id, ct);
        }
        else
        {
            // Without --to the newest saved version is compared, read from the store rather than
            // the domain.
            to = o.TryGetValue("to", out var tid) ? Pick(app, d, id, tid) : versions[^1];
            reportXml = app.Store.ReadReport(to);
        }
        // With no baseline, the report is diffed against an empty dictionary, so every setting
        // appears as Added.
        var changes = from == null
            ? ReportFlattener.Diff(new Dictionary<string, string>(), ReportFlattener.Flatten(reportXml))
            : ReportFlattener.DiffReports(app.Store.ReadReport(from), reportXml);
        foreach (var c in changes)
            output.WriteLine($"{c.Kind,-8} {c.Path}   {(c.Kind == ChangeKind.Added ? "" : c.Old)}{(c.Kind == ChangeKind.Changed ? "  ->  " : "")}{(c.Kind == ChangeKind.Removed ? "" : c.New)}");
        output.WriteLine($"{changes.Count} difference(s).");
        // The HTML file is optional; the text listing always prints.
        if (o.TryGetValue("html", out var html))
        { File.WriteAllText(html, Reports.DiffHtml(from, to, changes)); output.WriteLine("Saved " + html); }
        return 0;
    }

    private static int Approve(LedgerApp app, DomainConfig d, Dictionary<string, string> o, TextWriter output)
    {
        // The version must exist in the ledger for this policy; the note defaults to empty.
        var v = Pick(app, d, LedgerGpo(app, d, Need(o, "gpo")), Need(o, "version"));
        app.Store.Approve(v, LedgerApp.User, o.GetValueOrDefault("note", ""));
        output.WriteLine($"Approved by {LedgerApp.User}.");
        return 0;
    }

    private static int Report(LedgerApp app, DomainConfig d, Dictionary<string, string> o, TextWriter output)
    {
        // A missing, non-numeric, zero or negative --days falls back to 30. Example: --days 7 sets
        // since to seven days before now.
        var days = o.TryGetValue("days", out var raw) && int.TryParse(raw, out var n) && n > 0 ? n : 30;
        var since = DateTime.UtcNow.AddDays(-days);
        // Only the change list is limited to the period; the audit trail is read for the whole
        // domain.
        File.WriteAllText(Need(o, "html"), Reports.LedgerHtml(d.Domain, since, app.Store.Recent(d.Domain, since), app.Store.ReadAudit(d.Domain)));
        output.WriteLine("Saved " + o["html"]);
        return 0;
    }

    private static async Task<int> PlanAsync(LedgerApp app, DomainConfig d, Dictionary<string, string> o, TextWriter output, CancellationToken ct)
    {
        // Only builds the plan; nothing in the domain is changed.
        var p = await app.Rollback.PlanAsync(d, Pick(app, d, LedgerGpo(app, d, Need(o, "gpo")), Need(o, "version")), ct);
        output.WriteLine(p.NothingToDo ? "The policy already has exactly these settings."
            : $"A rollback would change {p.Changes.Count} setting(s):");
        foreach (var c in p.Changes)
            output.WriteLine($"  {c.Kind,-8} {c.Path}   now: {(c.Kind == ChangeKind.Added ? "(missing)" : c.Old)}   after: {(c.Kind == ChangeKind.Removed ? "(removed)" : c.New)}");
        foreach (var w in p.Warnings) output.WriteLine("  Note: " + w);
        return 0;
    }

    private static async Task<int> TestCopyAsync(LedgerApp app, DomainConfig d, Dictionary<string, string> o, TextWriter output, CancellationToken ct)
    {
        // The acting user is passed along with the chosen version; the new policy's name and id
        // come back from the rollback service.
        var g = await app.Rollback.CreateTestCopyAsync(d, Pick(app, d, LedgerGpo(app, d, Need(o, "gpo")), Need(o, "version")), LedgerApp.User, ct);
        output.WriteLine($"Created '{g.Name}' ({g.Id}). It is not linked anywhere: link it to a test OU to try it.");
        return 0;
    }

    private static async Task<int> RollbackAsync(LedgerApp app, DomainConfig d, Dictionary<string, string> o,
        TextWriter output, TextWriter error, CancellationToken ct)
    {
        // The plan is built again at run time rather than reused from an earlier rollback-plan
        // run, so it reflects the domain as it is now.
        var plan = await app.Rollback.PlanAsync(d, Pick(app, d, LedgerGpo(app, d, Need(o, "gpo")), Need(o, "version")), ct);
        // A missing --confirm is passed as an empty string; ExecuteAsync decides whether the text
        // matches.
        var result = await app.Rollback.ExecuteAsync(plan, o.GetValueOrDefault("confirm", ""), LedgerApp.User, ct);
        (result.Ok ? output : error).WriteLine(result.Message);
        return result.Ok ? 0 : 2;
    }

    // --- license ------------------------------

    private static async Task<int> LicenseAsync(string[] args, TextWriter output, TextWriter error)
    {
        // Subcommand name is the first argument; anything after it belongs to that subcommand.
        var sub = args.FirstOrDefault()?.ToLowerInvariant();
        // A missing subcommand is null and falls through to the usage message.
        switch (sub)
        {
            case "status":
                output.WriteLine(AppLicense.StatusText());
                // Reports the edition from AppLicense.IsPaidEdition, while RunAsync gates commands
                // on LedgerApp.Paid.
                output.WriteLine(AppLicense.IsPaidEdition ? "Paid features are on." : "Free edition: list policies and export their settings.");
                return 0;
            case "trial":
                // The wrong number of arguments breaks out of the switch to the usage message
                // below.
                if (args.Length != 2) break;
                // Progress messages from the trial start go to the normal output as they arrive.
                var (started, startMessage) = await AppLicense.StartTrialAsync(args[1], s => output.WriteLine(s));
                if (!started) { error.WriteLine(startMessage); return 2; }
                output.WriteLine(AppLicense.StatusText());
                return 0;
            case "activate":
                // Exactly a key and an email must follow "activate".
                if (args.Length != 3) break;
                var (ok, message) = await AppLicense.ActivateAsync(args[1], args[2], s => output.WriteLine(s));
                if (!ok) { error.WriteLine(message); return 2; }
                output.WriteLine(AppLicense.StatusText());
                return 0;
        }
        // Reached for unknown subcommands and wrong argument counts, always with exit code 2.
        return Fail(error, "Use: license status | license trial <email> | license activate <key> <email>");
    }
}
