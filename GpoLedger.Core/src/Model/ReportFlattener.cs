using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace GpoLedger.Core.Model;

/// <summary>
/// Turns a GPO settings report (XML as produced by <c>Get-GPOReport -ReportType Xml</c>) into a
/// deterministic, sorted <c>path → value</c> map, diffs two such maps, and hashes one for a
/// "settings changed" signal that doesn't depend on rendering.
///
/// <para><b>Path semantics:</b> repeated sibling elements are keyed by an identity child or
/// attribute (<c>Name</c>, <c>Id</c>, ...) when they have one; otherwise they are disambiguated
/// by 1-based position (<c>Item [#1]</c>, <c>Item [#2]</c>), so inserting one such item shifts
/// every path after it.</para>
/// </summary>
public static class ReportFlattener
{
    /// <summary>Separator joining elements inside one path — unambiguous with element names, which are XML-safe.</summary>
    public const string Separator = " / ";

    /// <summary>
    /// Subtrees excluded from flattening: synthetic metadata rather than settings.
    /// Kept disjoint from <see cref="IdentityNames"/> so identity elements (<c>Name</c>, <c>Id</c>, ...)
    /// stay flattenable.
    /// </summary>
    private static readonly HashSet<string> Ignored = new(StringComparer.OrdinalIgnoreCase)
    {
        "ReadTime", "CreatedTime", "ModifiedTime", "VersionDirectory", "VersionSysvol", "LinksTo",
    };

    // Single source of truth for "is this an identity element": ONLY elements in IdentityNames
    // key a sibling, so an unexpected extra child can't turn identity into position ([#N]) and
    // needlessly shift a section.
    private static readonly string[] IdentityNames =
        { "Name", "Id", "Key", "Path", "Setting", "SettingName", "Command", "Uid" };

    public static XDocument Parse(string xml)
    {
        // Route through XmlReader with DTD processing prohibited and the resolver nulled: the
        // report is treated as untrusted — no entity/DTD expansion and no external fetches.
        // Malformed XML → InvalidDataException so the caller can report it.
        try
        {
            using var sr = new StringReader(xml);
            using var reader = XmlReader.Create(sr, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            });
            return XDocument.Load(reader);
        }
        catch (XmlException ex)
        {
            // A DOCTYPE is also rejected by the reader as an XmlException, so it surfaces here as
            // InvalidDataException like any malformed input. The reader's exception is kept as
            // InnerException.
            throw new InvalidDataException("The GPO report is not valid XML: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The root element adds no path segment. Ordinal ordering keeps key order independent of
    /// culture, so the same report yields the same map.
    /// </summary>
    public static SortedDictionary<string, string> Flatten(string xml)
    {
        var map = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var doc = Parse(xml);
        var root = doc.Root ?? throw new InvalidDataException("The GPO report is empty.");
        Walk(root, "", map, isRoot: true);
        return map;
    }

    private static void Walk(XElement el, string parentPath, SortedDictionary<string, string> into, bool isRoot)
    {
        // Directly under the root, attribute keys are a bare "@" plus the name, e.g. "@State".
        // Deeper down they attach to the element path, e.g. "Policy [Audit]@State".
        var basePath = isRoot ? "" : parentPath;

        // Attributes become settings too — values like State="Enabled" live on the element
        // rather than in a child, and dropping them would hide real changes.
        // Skip namespace declarations (xmlns, xmlns:xsi) and type/nil markers — they're
        // part of the document shape, not the element's setting.
        foreach (var attr in el.Attributes().Where(a =>
            !a.IsNamespaceDeclaration && a.Name.LocalName is not ("type" or "nil")))
            Add(into, (basePath.Length == 0 ? "@" : basePath + "@") + attr.Name.LocalName, attr.Value);

        // Drop ignored subtrees BEFORE flattening, so an element whose only children are
        // ignored nodes is treated as a leaf.
        var children = el.Elements().Where(k => !Ignored.Contains(k.Name.LocalName)).ToList();

        // Leaf (no child elements): its text content IS the value.
        if (children.Count == 0)
        {
            // A root with no child elements contributes only its attributes; its own text is not
            // recorded.
            if (!isRoot) Add(into, basePath, el.Value.Trim());
            return;
        }

        // Counted after ignored children are removed, so an ignored sibling never turns a lone
        // element into a positional one.
        var siblingCount = children
            .GroupBy(k => k.Name.LocalName)
            .ToDictionary(g => g.Key, g => g.Count());
        var seen = new Dictionary<string, int>();
        foreach (var child in children)
        {
            var name = child.Name.LocalName;
            // Positions count per local name in document order. For example, three Item siblings
            // with no identity become "Item [#1]", "Item [#2]" and "Item [#3]".
            seen[name] = seen.GetValueOrDefault(name) + 1;

            var segment = name;
            // An identity keys the segment; without one, only a repeated sibling gets a
            // 1-based position index — a single sibling keeps a bare path.
            var identity = IdentityOf(child);
            // An identity is used even for a single sibling, so its segment reads "Policy [Audit]"
            // rather than "Policy". Two siblings with the same identity share a path and are
            // separated by Add's numeric suffix.
            if (identity is not null) segment = $"{name} [{identity}]";
            else if (siblingCount[name] > 1) segment = $"{name} [#{seen[name]}]";

            Walk(child, basePath.Length == 0 ? segment : basePath + Separator + segment, into, isRoot: false);
        }
    }

    /// <summary>Identity for a repeated sibling, from its own <c>Name</c>/<c>Id</c>/... only — never descendants, so a common child like <c>State</c> can't make two different entries share a path.</summary>
    private static string? IdentityOf(XElement el)
    {
        foreach (var idName in IdentityNames)
        {
            // Exact local name; Descendants would match nested Name elements etc.
            var named = el.Elements().FirstOrDefault(c => c.Name.LocalName.Equals(idName, StringComparison.OrdinalIgnoreCase));
            if (named is not null)
            {
                // When an identity child has child elements, the first leaf descendant's text is
                // used. Blank text moves on to the next name in IdentityNames order.
                var text = named.HasElements ? named.Descendants().FirstOrDefault(d => !d.HasElements)?.Value : named.Value;
                if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
            }
        }
        // No identity child: an identity-named attribute (e.g. name="...") keys the item.
        // Other attributes are payload and would collapse distinct items onto one path.
        XAttribute? namedAttribute = el.Attributes().FirstOrDefault(a => IdentityNames.Contains(a.Name.LocalName, StringComparer.OrdinalIgnoreCase));
        // Reached only when no identity child yielded non-blank text.
        if (!string.IsNullOrWhiteSpace(namedAttribute?.Value)) return namedAttribute!.Value.Trim();
        return null;
    }

    private static void Add(SortedDictionary<string, string> into, string path, string value)
    {
        // Defensive: a colliding path would otherwise silently overwrite an earlier value.
        // Settings can legitimately repeat identical element names and identity values,
        // so a numeric suffix keeps every entry.
        var key = path;
        // Suffixes start at 2 and follow insertion order: a second "A" becomes "A #2" and a third
        // "A #3". Reordering the report can therefore change which value holds the bare path.
        for (var i = 2; into.ContainsKey(key); i++) key = path + " #" + i;
        into[key] = value;
    }

    public static string Hash(IReadOnlyDictionary<string, string> flat)
    {
        var sb = new StringBuilder();
        // Re-sorted ordinally so every enumeration order of the input gives the same hash. \x01
        // separates key from value, and \n ends each entry.
        foreach (var kv in flat.OrderBy(k => k.Key, StringComparer.Ordinal))
            sb.Append(kv.Key).Append('\x01').Append(kv.Value).Append('\n');
        // The result is 64 uppercase hex characters: SHA-256 over the UTF-8 text.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    public static string HashOfReport(string xml) => Hash(Flatten(xml));

    /// <summary>
    /// Key-level diff between two flattened maps. Paths act as identity, so a
    /// changed value surfaces as one <see cref="ChangeKind.Changed"/> under the same
    /// path rather than a remove+add pair. Output sorted by path so it's diff-stable
    /// and two runs over the same pair of inputs produce the same change list.
    /// </summary>
    public static List<SettingChange> Diff(
        IReadOnlyDictionary<string, string> before,
        IReadOnlyDictionary<string, string> after)
    {
        var changes = new List<SettingChange>();
        foreach (var kv in after)
        {
            // Values compare ordinally, so a case-only change counts as Changed. The missing side
            // of Added and Removed is an empty string.
            if (!before.TryGetValue(kv.Key, out var old))
                changes.Add(new SettingChange(ChangeKind.Added, kv.Key, "", kv.Value));
            else if (!string.Equals(old, kv.Value, StringComparison.Ordinal))
                changes.Add(new SettingChange(ChangeKind.Changed, kv.Key, old, kv.Value));
        }
        foreach (var kv in before)
            if (!after.ContainsKey(kv.Key))
                changes.Add(new SettingChange(ChangeKind.Removed, kv.Key, kv.Value, ""));
        // Added and Changed come from after and Removed from before, so this sort is what
        // interleaves them by path.
        return changes.OrderBy(c => c.Path, StringComparer.Ordinal).ToList();
    }

    /// <summary>One-shot convenience: flatten two reports and diff them.</summary>
    public static List<SettingChange> DiffReports(string beforeXml, string afterXml)
        => Diff(Flatten(beforeXml), Flatten(afterXml));
}
