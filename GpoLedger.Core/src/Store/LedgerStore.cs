using System.Globalization;
using System.Text.Json;
using GpoLedger.Core.Model;

namespace GpoLedger.Core.Store;

/// <summary>
/// The ledger on disk: one folder per domain, one per policy, one per saved version. A version
/// folder holds meta.json, the report as captured, and backup/ with the policy's backup. The
/// domain folder also keeps the audit trail and the time of the last full check.
/// </summary>
public sealed class LedgerStore
{
    private const string MetaFile = "meta.json";
    private const string ReportFile = "report.xml";
    private const string AuditFile = "audit.jsonl";
    private const string LastFullFile = "last-full-check.txt";
    /// <summary>A blank domain is the computer's own domain. No DNS name holds an underscore.</summary>
    private const string OwnDomainFolder = "_own-domain";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _root;

    public LedgerStore(string root) => _root = root;

    /// <summary>DNS names match whatever their case.</summary>
    private string DomainDir(string? domain) =>
        Path.Combine(_root, string.IsNullOrWhiteSpace(domain) ? OwnDomainFolder : domain!.Trim().ToLowerInvariant());

    private string GpoDir(string? domain, Guid gpoId) => Path.Combine(DomainDir(domain), gpoId.ToString("D"));

    public string VersionDir(string? domain, Guid gpoId, string versionId) => Path.Combine(GpoDir(domain, gpoId), versionId);

    public string BackupFolder(VersionMeta version) => Path.Combine(VersionDir(version.Domain, version.GpoId, version.VersionId), "backup");

    /// <summary>
    /// Held until disposed; null at once when another capture or rollback of the domain holds it,
    /// in this process or another. The lock file stays outside the domain folder, so a lock alone
    /// does not put a domain in the ledger.
    /// </summary>
    public IDisposable? TryLockDomain(string? domain)
    {
        Directory.CreateDirectory(_root);
        FileStream? stream = null;
        try
        {
            stream = new FileStream(DomainDir(domain) + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // The region lock is what another process sees where the runtime does not share FileShare
            // across processes.
            stream.Lock(0, 1);
            return stream;
        }
        catch (IOException)
        {
            stream?.Dispose();
            return null;
        }
    }

    public DateTime? LastFullCheckUtc(string? domain)
    {
        var path = Path.Combine(DomainDir(domain), LastFullFile);
        return File.Exists(path) && DateTime.TryParse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var utc) ? utc.ToUniversalTime() : null;
    }

    public void SetLastFullCheck(string? domain, DateTime utc)
    {
        Directory.CreateDirectory(DomainDir(domain));
        WriteReplacing(Path.Combine(DomainDir(domain), LastFullFile), utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
    }

    /// <summary>The capture time as yyyyMMddHHmmssfff, with a suffix where that folder is already taken.</summary>
    public string NewVersionId(string? domain, Guid gpoId, DateTime utc)
    {
        var stamp = utc.ToUniversalTime().ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        var id = stamp;
        for (var n = 1; Directory.Exists(VersionDir(domain, gpoId, id)); n++) id = $"{stamp}-{n:D2}";
        return id;
    }

    /// <summary>The report first and meta.json last: a version without meta.json is not in the ledger.</summary>
    public void Save(VersionMeta version, string reportXml)
    {
        var dir = VersionDir(version.Domain, version.GpoId, version.VersionId);
        Directory.CreateDirectory(dir);
        WriteReplacing(Path.Combine(dir, ReportFile), reportXml);
        SaveMeta(version);
    }

    private void SaveMeta(VersionMeta version) =>
        WriteReplacing(Path.Combine(VersionDir(version.Domain, version.GpoId, version.VersionId), MetaFile), JsonSerializer.Serialize(version, Json));

    private static void WriteReplacing(string path, string text)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Null when there is no such version, or when its meta.json can't be read.</summary>
    public VersionMeta? Read(string? domain, Guid gpoId, string versionId) =>
        ReadMeta(VersionDir(domain, gpoId, versionId), out _);

    /// <summary>Null with damaged false when the folder has no meta.json; null with damaged true when it can't be read.</summary>
    private static VersionMeta? ReadMeta(string versionDir, out bool damaged)
    {
        damaged = false;
        var path = Path.Combine(versionDir, MetaFile);
        if (!File.Exists(path)) return null;
        try
        {
            var meta = JsonSerializer.Deserialize<VersionMeta>(File.ReadAllText(path), Json);
            damaged = meta is null;
            return meta;
        }
        catch (JsonException)
        {
            damaged = true;
            return null;
        }
    }

    public string ReadReport(VersionMeta version) =>
        File.ReadAllText(Path.Combine(VersionDir(version.Domain, version.GpoId, version.VersionId), ReportFile));

    /// <summary>Version folders sorted by id, which is by capture time.</summary>
    private static IEnumerable<string> VersionDirs(string gpoDir) =>
        Directory.Exists(gpoDir)
            ? Directory.GetDirectories(gpoDir).OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal)
            : Enumerable.Empty<string>();

    /// <summary>The policies the domain folder holds: its subfolders named by a GPO id.</summary>
    private IEnumerable<Guid> GpoIds(string? domain) =>
        Directory.Exists(DomainDir(domain))
            ? Directory.GetDirectories(DomainDir(domain)).Select(d => Guid.TryParse(Path.GetFileName(d), out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty)
            : Enumerable.Empty<Guid>();

    /// <summary>Oldest first.</summary>
    public List<VersionMeta> Versions(string? domain, Guid gpoId) =>
        VersionDirs(GpoDir(domain, gpoId)).Select(d => ReadMeta(d, out _)).OfType<VersionMeta>().ToList();

    public VersionMeta? Latest(string? domain, Guid gpoId) =>
        VersionDirs(GpoDir(domain, gpoId)).Reverse().Select(d => ReadMeta(d, out _)).FirstOrDefault(v => v is not null);

    public List<VersionMeta> LatestPerGpo(string? domain) =>
        GpoIds(domain).Select(id => Latest(domain, id)).OfType<VersionMeta>().ToList();

    public int VersionCount(string? domain, Guid gpoId) => Versions(domain, gpoId).Count;

    /// <summary>The versions of every policy captured since <paramref name="sinceUtc"/>, oldest first.</summary>
    public List<VersionMeta> Recent(string? domain, DateTime sinceUtc) =>
        GpoIds(domain).SelectMany(id => Versions(domain, id))
            .Where(v => v.CapturedUtc >= sinceUtc).OrderBy(v => v.CapturedUtc).ToList();

    public List<string> DamagedVersions(string? domain) =>
        GpoIds(domain).SelectMany(id => DamagedVersions(domain, id)).ToList();

    public List<string> DamagedVersions(string? domain, Guid gpoId) =>
        VersionDirs(GpoDir(domain, gpoId)).Where(d => ReadMeta(d, out var damaged) is null && damaged).ToList();

    /// <summary>Read again from disk, so an approval never saves a stale copy over the version.</summary>
    public void Approve(VersionMeta version, string user, string note)
    {
        var saved = Read(version.Domain, version.GpoId, version.VersionId)
            ?? throw new InvalidOperationException("This version is no longer in the ledger, or its file is damaged, so it cannot be approved. Open the history again.");
        saved.Status = version.Status = VersionStatus.Approved;
        saved.ApprovedBy = version.ApprovedBy = user;
        saved.ApprovedUtc = version.ApprovedUtc = DateTime.UtcNow;
        if (!string.IsNullOrWhiteSpace(note))
            saved.Note = version.Note = saved.Note.Length > 0 ? saved.Note + " " + note.Trim() : note.Trim();
        SaveMeta(saved);
        Audit(version.Domain, new AuditEntry(DateTime.UtcNow, user, "Approved", saved.GpoName, saved.GpoId, saved.VersionId, saved.Note));
    }

    public void Audit(string? domain, AuditEntry entry)
    {
        Directory.CreateDirectory(DomainDir(domain));
        File.AppendAllText(Path.Combine(DomainDir(domain), AuditFile), JsonSerializer.Serialize(entry) + "\n");
    }

    /// <summary>Oldest first.</summary>
    public List<AuditEntry> ReadAudit(string? domain)
    {
        var path = Path.Combine(DomainDir(domain), AuditFile);
        return File.Exists(path)
            ? File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(l => JsonSerializer.Deserialize<AuditEntry>(l)).OfType<AuditEntry>().ToList()
            : [];
    }

    public bool HasDomain(string? domain) => Directory.Exists(DomainDir(domain));

    public int DomainCount() => Directory.Exists(_root) ? Directory.GetDirectories(_root).Length : 0;
}
