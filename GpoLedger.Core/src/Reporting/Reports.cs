using GpoLedger.Core.Model;
using System.Net;
using System.Text;

namespace GpoLedger.Core.Reporting;

/// <summary>
/// Self-contained HTML a reviewer can print or attach without installing anything. Every value from
/// the policy is HTML-encoded: a setting can contain markup, and a report for a reviewer must not be
/// able to change what their browser shows.
///
/// These reports describe what is configured *now*. They say who last changed the object where that
/// could be found out - but nobody can re-derive from the current
/// settings who set them or why, so no report here claims to. The audit log is the only place that
/// knows what was done through this tool.
/// </summary>
public static class Reports
{
    /// <summary>
    /// The page's Content-Security-Policy allows inline styles only, so all styling lives here and
    /// nothing is fetched.
    /// </summary>
    const string Style =
        "body{font:14px Segoe UI,Arial,sans-serif;margin:24px;color:#1b2430}h1{font-size:22px}h2{font-size:16px;margin-top:22px}" +
        "table{border-collapse:collapse;width:100%}td,th{border:1px solid #cdd5df;padding:5px 8px;vertical-align:top;text-align:left}" +
        "th{background:#eef2f7}.add{background:#e6f6ea}.rem{background:#fdecec}.chg{background:#fff6e0}" +
        "code{font:12px Consolas,monospace;word-break:break-word}.muted{color:#5b6775}";

    /// <summary>The honest framing every report in the app uses.</summary>
    public const string Disclaimer =
        "This report lists what the domain reported at the time shown; it is not a security audit of the settings themselves.";

    /// <summary>
    /// Null encodes as an empty string, so callers need no null checks.
    /// </summary>
    static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// default-src 'none' blocks scripts, images and any network load, even if encoding were ever
    /// bypassed. The footer time is this computer's local time when the page is built.
    /// </summary>
    static string Page(string title, string body) =>
        $"<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'\">" +
        $"<title>{E(title)}</title><style>{Style}</style></head><body>{body}<p class=\"muted\">Created by GpoLedger on {DateTime.Now:g}. {E(Disclaimer)}</p></body></html>";

    public static string DiffHtml(VersionMeta? before, VersionMeta after, IReadOnlyList<SettingChange> changes)
    {
        var sb = new StringBuilder();
        sb.Append($"<h1>{E(after.GpoName)}</h1><p class=\"muted\">Domain {E(after.Domain)}</p>");
        sb.Append("<table><tr><th></th><th>Version</th><th>Captured</th><th>Changed by</th><th>Status</th></tr>");
        // With no earlier version, for example a first capture, only the "To" row appears.
        if (before is not null) VersionRow(sb, "From", before);
        VersionRow(sb, "To", after);
        sb.Append("</table>");

        // The heading matches the count: 1 gives "1 setting change", 3 gives "3 setting changes".
        sb.Append($"<h2>{changes.Count} setting change{(changes.Count == 1 ? "" : "s")}</h2>");
        if (changes.Count == 0)
        {
            sb.Append("<p>No setting differs.</p>");
        }
        else
        {
            sb.Append("<table><tr><th>Setting</th><th>Before</th><th>After</th></tr>");
            foreach (var c in changes)
            {
                // Every kind other than Added and Removed is shown as a change.
                var cls = c.Kind switch { ChangeKind.Added => "add", ChangeKind.Removed => "rem", _ => "chg" };
                sb.Append($"<tr class=\"{cls}\"><td><code>{E(c.Path)}</code></td><td>{E(c.Old)}</td><td>{E(c.New)}</td></tr>");
            }
            sb.Append("</table>");
        }
        return Page(after.GpoName + " - changes", sb.ToString());
    }

    /// <summary>
    /// The label is not encoded because callers pass only fixed text. An empty ChangedBy shows as
    /// "unknown", and the approver is appended only when set.
    /// </summary>
    static void VersionRow(StringBuilder sb, string label, VersionMeta v) =>
        sb.Append($"<tr><td>{label}</td><td><code>{E(v.VersionId)}</code></td><td>{v.CapturedUtc.ToLocalTime():g}</td><td>{E(v.ChangedBy.Length > 0 ? v.ChangedBy : "unknown")}</td>" +
                  $"<td>{E(v.Status)}{(v.ApprovedBy.Length > 0 ? " by " + E(v.ApprovedBy) : "")}</td></tr>");

    /// <summary>The period report a compliance officer files: every recorded change of every policy, who approved it.</summary>
    public static string LedgerHtml(string domain, DateTime sinceUtc, IReadOnlyList<VersionMeta> versions, IReadOnlyList<AuditEntry> audit)
    {
        var sb = new StringBuilder();
        // A blank domain means the computer's own domain, as in the source queries.
        sb.Append($"<h1>Group Policy change log: {E(string.IsNullOrWhiteSpace(domain) ? "(my domain)" : domain)}</h1>" +
                  $"<p class=\"muted\">Since {sinceUtc.ToLocalTime():g}</p>");

        // The initial snapshot is not a change. The match is an exact, case-sensitive comparison
        // with the Reason text.
        var changed = versions.Where(v => v.Reason != VersionReason.First).ToList();
        // Only Status "Unreviewed" counts as not yet approved.
        sb.Append($"<h2>{changed.Count} change{(changed.Count == 1 ? "" : "s")}; {changed.Count(v => v.Status == VersionStatus.Unreviewed)} not yet approved</h2>");
        sb.Append("<table><tr><th>When</th><th>Policy</th><th>What</th><th>Changed by</th><th>Status</th><th>Note</th></tr>");
        foreach (var v in changed)
            sb.Append($"<tr><td>{v.CapturedUtc.ToLocalTime():g}</td><td>{E(v.GpoName)}</td><td>{E(v.Reason)}</td><td>{E(v.ChangedBy.Length > 0 ? v.ChangedBy : "unknown")}</td>" +
                      $"<td>{E(v.Status)}{(v.ApprovedBy.Length > 0 ? " by " + E(v.ApprovedBy) : "")}</td><td>{E(v.Note)}</td></tr>");
        sb.Append("</table>");

        // The bound is inclusive: an entry exactly at sinceUtc is listed.
        var acts = audit.Where(a => a.AtUtc >= sinceUtc).ToList();
        sb.Append("<h2>Actions done through GpoLedger</h2>");
        if (acts.Count == 0) sb.Append("<p>None in this period.</p>");
        else
        {
            sb.Append("<table><tr><th>When</th><th>User</th><th>Action</th><th>Policy</th><th>Detail</th></tr>");
            foreach (var a in acts)
                sb.Append($"<tr><td>{a.AtUtc.ToLocalTime():g}</td><td>{E(a.User)}</td><td>{E(a.Action)}</td><td>{E(a.GpoName)}</td><td>{E(a.Detail)}</td></tr>");
            sb.Append("</table>");
        }
        return Page("Group Policy change log", sb.ToString());
    }

    /// <summary>The settings a policy holds right now, for printing. Not a security audit.</summary>
    public static string SettingsHtml(string gpoName, string domain, IReadOnlyDictionary<string, string> flat)
    {
        var sb = new StringBuilder($"<h1>{E(gpoName)}</h1><p class=\"muted\">Domain {E(domain)}. {flat.Count} values.</p><table><tr><th>Setting</th><th>Value</th></tr>");
        // Rows appear in the dictionary's own enumeration order.
        foreach (var kv in flat) sb.Append($"<tr><td><code>{E(kv.Key)}</code></td><td>{E(kv.Value)}</td></tr>");
        sb.Append("</table>");
        return Page(gpoName + " - settings", sb.ToString());
    }
}
