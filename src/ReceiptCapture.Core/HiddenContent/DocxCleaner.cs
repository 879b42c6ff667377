/*
 * Turns one .docx stream into a cleaned copy written to another stream, following the given
 * options. Every entry is read into memory first. The set of parts to remove is decided from their
 * names alone, and then each .rels part is scanned for relationship ids whose targets fall in that
 * set, keyed by the part that owns them. A second pass skips removed parts and their own .rels,
 * rewrites body parts, property parts, the content-types list and the remaining .rels, drops the
 * elements that point at a removed part from any other part (a chart's data link), and adds up
 * what it took out in shared counters. Those tallies become the sentences returned in the result,
 * and the kept parts are written to a new archive.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ReceiptCapture.Core.HiddenContent;

/// <summary>
/// Makes a changed copy of a <c>.docx</c> without the parts <see cref="DocxInspector"/> reports.
///
/// A <c>.docx</c> is a zip: the text lives in <c>.xml</c> parts inside it, and anything else (a
/// picture, an embedded file) is a part of its own which those parts point at by relationship
/// id. Cleaning is therefore two passes over the same archive — decide which parts go and drop
/// the relationships that pointed at them, then remove the content itself in the parts that
/// remain.
///
/// Comments go with their parts and with their anchors in the text. Tracked changes are
/// accepted: deleted text and deleted rows are dropped, inserted text is kept without its
/// wrapper, and change markers are removed. Document properties carry the author's name, the
/// firm's name and other metadata, so all of them are cleared, and the parts that carry
/// remembered values — custom XML, data bindings, the thumbnail — go as well when chosen.
/// </summary>
public static class DocxCleaner
{
    /// <summary>
    /// Both streams are left open for the caller. The input must be a readable zip and the output
    /// must be writable.
    /// </summary>
    public static CleanResult Clean(Stream input, Stream output, CleanOptions options)
    {
        // Read every part first: the rels are needed before we know what to drop.
        var parts = new List<(string Name, byte[] Data)>();
        using (var zip = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true))
        {
            foreach (var entry in zip.Entries)
            {
                // A directory entry carries no data, so skipping it means the new archive holds
                // only file entries.
                if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue; // directory entry
                using var ms = new MemoryStream();
                using (var s = entry.Open()) s.CopyTo(ms);
                parts.Add((entry.FullName, ms.ToArray()));
            }
        }

        // Only names decide this, so a part matching a rule is removed whether or not anything
        // points at it.
        var removed = DecideRemovedParts(parts.Select(p => p.Name), options);

        // A relationship pointing at a dropped part is itself dropped, or the package opens with
        // a dangling reference and fails validation.
        var deadRelIdsBySource = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, data) in parts.Where(p => p.Name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)))
        {
            // word/_rels/document.xml.rels belongs to word/document.xml, so its dead ids are
            // stored under that name, which is the name the second pass looks up for a body part.
            // For example, target embeddings/oleObject1.bin from word/document.xml resolves to
            // word/embeddings/oleObject1.bin, which is in the removed set when attachments are
            // chosen, so that id joins the dead set.
            var sourcePart = SourcePartOf(name);
            var dead = ReadRels(data)
                .Where(r => !r.External && removed.Contains(Resolve(sourcePart, r.Target)))
                .Select(r => r.Id)
                .ToHashSet();
            // Only sources with at least one dead id get an entry, so a missing key means the part
            // has nothing to drop.
            if (dead.Count > 0) deadRelIdsBySource[sourcePart] = dead;
        }

        // These counters are passed by ref into CleanBodyPart and keep adding up across every part
        // that DocxInspector.IsBodyPart accepts.
        var comments = 0;
        var deletedPassages = 0;
        var acceptedChanges = 0;
        var hiddenRuns = 0;
        var objects = 0;

        var kept = new List<(string Name, byte[] Data)>();
        foreach (var (name, data) in parts)
        {
            if (removed.Contains(name)) continue;
            // A .rels part whose owner is removed goes too, so no relationships are left for a
            // part that no longer exists.
            if (IsRelsOfRemovedPart(name, removed)) continue;

            var newData = data;

            // The branches are exclusive: a part is rewritten by at most one of them, and any
            // other kept part is copied byte for byte.
            if (DocxInspector.IsBodyPart(name))
            {
                // deadInThisPart stays null when this part has no dead relationships, and
                // CleanBodyPart then drops no objects.
                deadRelIdsBySource.TryGetValue(name, out var deadInThisPart);
                newData = CleanBodyPart(data, options, deadInThisPart,
                    ref comments, ref deletedPassages, ref acceptedChanges, ref hiddenRuns, ref objects);
            }
            else if (name.Equals("docProps/core.xml", StringComparison.OrdinalIgnoreCase) && options.DocumentProperties)
            {
                newData = ClearCoreProperties(data);
            }
            else if (name.Equals("docProps/app.xml", StringComparison.OrdinalIgnoreCase) && options.DocumentProperties)
            {
                newData = ClearExtendedProperties(data);
            }
            else if (name.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase))
            {
                // The content-types part lists an Override per named part. Overrides for removed
                // parts are dropped so that the list names only parts still in the archive.
                newData = DropContentTypeOverrides(data, removed);
            }
            else if (name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
            {
                // This filters against the same removed set used for the dead ids. The ids dropped
                // here are therefore the ones whose objects CleanBodyPart removes.
                newData = DropRelationships(data, SourcePartOf(name), removed);
            }
            else if (deadRelIdsBySource.TryGetValue(name, out var deadInOtherPart))
            {
                // A part outside the text can point at a dropped part too, such as a chart whose
                // data workbook sat under word/embeddings/. Its elements that carry a dead id go,
                // or the saved package holds a dangling reference.
                newData = DropDeadReferences(data, deadInOtherPart);
            }

            kept.Add((name, newData));
        }

        var applied = new List<string>();
        // The comments sentence is added if a comments part was removed or any anchor was removed
        // from the text.
        var commentParts = removed.Count(r => r.StartsWith("word/comments", StringComparison.OrdinalIgnoreCase));
        if (options.Comments && (commentParts > 0 || comments > 0)) applied.Add("Removed all comments");
        // The sentence states only the deleted passages, but accepted insertions or markers alone
        // are enough to add it. For example, two deletions and one insertion give "(2 deleted
        // passages removed for good)".
        if (options.TrackedChanges && (acceptedChanges + deletedPassages) > 0)
            applied.Add($"Accepted all tracked changes ({deletedPassages} deleted passage{(deletedPassages == 1 ? "" : "s")} removed for good)");
        if (options.HiddenText && hiddenRuns > 0)
            applied.Add($"Deleted {hiddenRuns} piece{(hiddenRuns == 1 ? "" : "s")} of hidden text");
        // This is added whenever the option is on, even if the properties were already empty or
        // absent.
        if (options.DocumentProperties) applied.Add("Cleared author, title and other document properties");
        if (options.DocumentProperties
            && removed.Any(r => r.StartsWith("customXml/", StringComparison.OrdinalIgnoreCase)))
            applied.Add("Removed custom XML data (where document-management systems keep their details)");
        // The number shown is at least 1, even when no object in the text pointed at the removed
        // embeddings.
        if (options.Attachments
            && removed.Any(r => r.StartsWith("word/embeddings/", StringComparison.OrdinalIgnoreCase)))
            applied.Add($"Removed embedded files and objects ({Math.Max(objects, 1)} in the text)");
        if (options.PreviewImages
            && removed.Any(r => r.StartsWith("docProps/thumbnail.", StringComparison.OrdinalIgnoreCase)))
            applied.Add("Removed the first-page preview picture");

        // OrderBy is stable, so the other parts keep their original order behind the content-types
        // part.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            // `[Content_Types].xml` first.
            foreach (var (name, data) in kept.OrderBy(p => p.Name.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase) ? 0 : 1))
            {
                // Every entry is recompressed at this level, however it was stored in the input.
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                using var s = entry.Open();
                s.Write(data);
            }
        }

        return new CleanResult(applied, null);
    }

    // MARK: - What goes

    private static HashSet<string> DecideRemovedParts(IEnumerable<string> names, CleanOptions o)
    {
        // The set is case-insensitive, so lookups by entry name and by resolved relationship
        // target match regardless of letter case.
        var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            // The pattern matches word/comments.xml and any name with word characters between
            // "comments" and ".xml", such as commentsExtended.xml. A comments part in another
            // folder does not match.
            if (o.Comments && Regex.IsMatch(name, @"^word/comments\w*\.xml$", RegexOptions.IgnoreCase))
                removed.Add(name);
            // The people part names the authors of comments and changes.
            if ((o.Comments || o.DocumentProperties)
                && name.Equals("word/people.xml", StringComparison.OrdinalIgnoreCase))
                removed.Add(name);
            if (o.PreviewImages && name.StartsWith("docProps/thumbnail.", StringComparison.OrdinalIgnoreCase))
                removed.Add(name);
            if (o.Attachments && name.StartsWith("word/embeddings/", StringComparison.OrdinalIgnoreCase))
                removed.Add(name);
            if (o.DocumentProperties && name.Equals("docProps/custom.xml", StringComparison.OrdinalIgnoreCase))
                removed.Add(name);
            // Everything under customXml/ goes, including its item-property parts and its rels.
            if (o.DocumentProperties && name.StartsWith("customXml/", StringComparison.OrdinalIgnoreCase))
                removed.Add(name);
        }
        return removed;
    }

    /// <summary>
    /// For a rels part, this checks whether its owning part is in the removed set. An empty source
    /// name never counts as removed.
    /// </summary>
    private static bool IsRelsOfRemovedPart(string name, HashSet<string> removed)
    {
        if (!name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)) return false;
        var source = SourcePartOf(name);
        return source.Length > 0 && removed.Contains(source);
    }

    // MARK: - Body parts

    private static byte[] CleanBodyPart(
        byte[] data, CleanOptions o, HashSet<string>? deadRelIds,
        ref int comments, ref int deletedPassages, ref int acceptedChanges, ref int hiddenRuns, ref int objects)
    {
        XDocument doc;
        // A part that fails to parse, or has no root, is returned unchanged, so one broken part
        // does not stop the rest of the package being cleaned.
        try { doc = Parse(data); } catch (XmlException) { return data; }
        if (doc.Root == null) return data;

        var changed = false;

        // Only the anchors in the text are removed here, because the comment parts themselves were
        // dropped by name. The counter tallies anchors, so a comment with a start, an end and a
        // reference adds three.
        if (o.Comments)
        {
            var anchors = doc.Descendants().Where(e => e.Name.Namespace == W
                && e.Name.LocalName is "commentRangeStart" or "commentRangeEnd" or "commentReference").ToList();
            foreach (var node in anchors) node.Remove();
            comments += anchors.Count;
            changed |= anchors.Count > 0;
        }

        if (o.TrackedChanges)
        {
            // A deleted row is dropped outright.
            foreach (var row in doc.Descendants(W + "tr")
                                   .Where(r => r.Element(W + "trPr")?.Element(W + "del") != null)
                                   .ToList())
            {
                row.Remove();
                deletedPassages++;
                changed = true;
            }

            // A change marker inside run, row or numbering properties is only bookkeeping, and
            // accepting it is just removing the marker.
            string[] markerParents = { "rPr", "trPr", "numPr" };
            // Markers are gathered before the wholesale del and ins passes. Any marker under these
            // parents that those passes would also match is therefore counted here as an accepted
            // change.
            var markers = doc.Descendants()
                .Where(e => e.Name.Namespace == W
                    && Array.IndexOf(DocxInspector.TrackChangeMarkers, e.Name.LocalName) >= 0
                    && e.Parent != null
                    && Array.IndexOf(markerParents, e.Parent.Name.LocalName) >= 0)
                .ToList();
            foreach (var m in markers) m.Remove();
            acceptedChanges += markers.Count;
            changed |= markers.Count > 0;

            // moveFrom is the source side of a move, so accepting the move drops it just like a
            // deletion.
            var deletions = doc.Descendants()
                .Where(e => e.Name.Namespace == W && e.Name.LocalName is "del" or "moveFrom")
                .ToList();
            foreach (var del in deletions) del.Remove(); // drops both the container and its delText
            deletedPassages += deletions.Count;
            changed |= deletions.Count > 0;

            var insertions = doc.Descendants()
                .Where(e => e.Name.Namespace == W && e.Name.LocalName is "ins" or "moveTo")
                .ToList();
            // Each wrapper is replaced by its own child nodes, so the inserted runs take its place
            // in the paragraph.
            foreach (var ins in insertions)
                ins.ReplaceWith(ins.Nodes().ToList()); // keep the text, drop the wrapper
            acceptedChanges += insertions.Count;
            changed |= insertions.Count > 0;

            // These range and cell markers hold no text. Removing them leaves the content they
            // bracket in place.
            var ranges = doc.Descendants()
                .Where(e => e.Name.Namespace == W && (DocxInspector.FormattingChanges.Contains(e.Name.LocalName)
                    || e.Name.LocalName is "cellIns" or "cellDel" or "cellMerge"
                        or "moveFromRangeStart" or "moveFromRangeEnd"
                        or "moveToRangeStart" or "moveToRangeEnd"))
                .ToList();
            foreach (var r in ranges) r.Remove();
            acceptedChanges += ranges.Count;
            changed |= ranges.Count > 0;
        }

        if (o.HiddenText)
        {
            // DocxInspector.IsHiddenRun decides which runs qualify, so cleaning removes exactly
            // what the inspector counts. Each run goes whole, with everything it holds.
            var runs = doc.Descendants(W + "r").Where(DocxInspector.IsHiddenRun).ToList();
            foreach (var run in runs) run.Remove();
            hiddenRuns += runs.Count;
            changed |= runs.Count > 0;
        }

        if (o.DocumentProperties)
        {
            // A data binding names an item in a custom XML part, which is usually where a
            // document-management system keeps the matter details.
            var bindings = doc.Descendants(W + "dataBinding").ToList();
            foreach (var b in bindings) b.Remove();
            changed |= bindings.Count > 0;
        }

        // deadRelIds holds ids from this part's own rels only, since r:id values are scoped to the
        // part that owns the relationships.
        if (deadRelIds is { Count: > 0 })
        {
            // An embedded object points at its payload with an r:id; with the part gone the
            // id dangles, so the whole object goes.
            var objectsToDrop = doc.Descendants(W + "object")
                .Where(obj => obj.DescendantsAndSelf()
                    .Attributes()
                    .Any(a => a.Name.Namespace == R && deadRelIds.Contains(a.Value)))
                .ToList();
            foreach (var obj in objectsToDrop) obj.Remove();
            objects += objectsToDrop.Count;
            changed |= objectsToDrop.Count > 0;
        }

        // An unchanged part keeps its exact original bytes instead of being written out again.
        return changed ? Serialize(doc) : data;
    }

    // MARK: - Package parts

    private static byte[] ClearCoreProperties(byte[] data)
    {
        XDocument doc;
        try { doc = Parse(data); } catch (XmlException) { return data; }
        if (doc.Root == null) return data;
        // The elements stay, with empty content.
        foreach (var name in new XName[] {
            Dc + "creator", Cp + "lastModifiedBy", Dc + "title", Dc + "subject",
            Cp + "keywords", Cp + "category", Dc + "description" })
        {
            // Only direct children of the root are checked, and elements that are absent are not
            // added.
            var e = doc.Root.Element(name);
            if (e != null) e.SetValue("");
        }
        return Serialize(doc);
    }

    private static byte[] ClearExtendedProperties(byte[] data)
    {
        XDocument doc;
        try { doc = Parse(data); } catch (XmlException) { return data; }
        if (doc.Root == null) return data;
        // The same rule applies here, with names in the extended-properties namespace.
        foreach (var name in new[] { "Company", "Manager", "HyperlinkBase" })
        {
            var e = doc.Root.Element(Ext + name);
            if (e != null) e.SetValue("");
        }
        return Serialize(doc);
    }

    private static byte[] DropContentTypeOverrides(byte[] data, HashSet<string> removed)
    {
        XDocument doc;
        try { doc = Parse(data); } catch (XmlException) { return data; }
        if (doc.Root == null) return data;
        // PartName values start with a slash and zip entry names do not, so the slash is trimmed
        // before the lookup.
        var overrides = doc.Root.Elements(Ct + "Override")
            .Where(e => removed.Contains(((string?)e.Attribute("PartName") ?? "").TrimStart('/')))
            .ToList();
        if (overrides.Count == 0) return data;
        foreach (var o in overrides) o.Remove();
        return Serialize(doc);
    }

    private static byte[] DropRelationships(byte[] data, string sourcePart, HashSet<string> removed)
    {
        XDocument doc;
        try { doc = Parse(data); } catch (XmlException) { return data; }
        if (doc.Root == null) return data;
        // This is the same test as the first pass in Clean: external targets are always kept, and
        // internal ones go when their resolved path is in the removed set.
        var rels = doc.Root.Elements(Rel + "Relationship")
            .Where(r => !string.Equals((string?)r.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase)
                && removed.Contains(Resolve(sourcePart, (string?)r.Attribute("Target") ?? "")))
            .ToList();
        if (rels.Count == 0) return data;
        foreach (var r in rels) r.Remove();
        return Serialize(doc);
    }

    /// <summary>
    /// Removes every element that carries one of the dead relationship ids in an r: attribute. A
    /// chart keeps its cached figures when its external-data link goes.
    /// </summary>
    private static byte[] DropDeadReferences(byte[] data, HashSet<string> deadRelIds)
    {
        XDocument doc;
        try { doc = Parse(data); } catch (XmlException) { return data; }
        var dangling = doc.Descendants()
            .Where(e => e.Attributes().Any(a => a.Name.Namespace == R && deadRelIds.Contains(a.Value)))
            .ToList();
        if (dangling.Count == 0) return data;
        foreach (var e in dangling) e.Remove();
        return Serialize(doc);
    }

    // MARK: - Naming conventions

    private static readonly XNamespace W = DocxInspector.W;
    private static readonly XNamespace R = DocxInspector.R;
    private static readonly XNamespace Cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Ext = "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties";
    private static readonly XNamespace Ct = "http://schemas.openxmlformats.org/package/2006/content-types";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

    private sealed record Relationship(string Id, string Target, bool External);

    private static IEnumerable<Relationship> ReadRels(byte[] data)
    {
        XDocument doc;
        // A rels part that does not parse yields no relationships, so nothing is marked dead for
        // its source.
        try { doc = Parse(data); } catch (XmlException) { yield break; }
        foreach (var e in doc.Root?.Elements(Rel + "Relationship") ?? Enumerable.Empty<XElement>())
            yield return new Relationship(
                (string?)e.Attribute("Id") ?? "",
                (string?)e.Attribute("Target") ?? "",
                string.Equals((string?)e.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>`word/_rels/document.xml.rels` -> `word/document.xml`.</summary>
    private static string SourcePartOf(string relsName)
    {
        var name = relsName.Replace('\\', '/');
        var slash = name.LastIndexOf('/');
        var dir = slash < 0 ? "" : name.Substring(0, slash);
        var file = slash < 0 ? name : name.Substring(slash + 1);
        // Names not in a _rels folder come back as they are. For example, _rels/.rels has dir
        // "_rels" and leaf "", so it returns "", which IsRelsOfRemovedPart never treats as
        // removed.
        if ((!dir.EndsWith("_rels", StringComparison.OrdinalIgnoreCase) && dir.Length > 0) || dir.Length == 0) return name;
        // For example, "word/_rels" minus its last six characters is "word".
        var parent = dir.Length == 5 ? "" : dir[..^6]; // strip "/_rels"; top-level part has "_rels" directly
        var leaf = file.EndsWith(".rels", StringComparison.OrdinalIgnoreCase) ? file[..^5] : file;
        return leaf.Length == 0 ? "" : parent.Length == 0 ? leaf : (parent + "/" + leaf);
    }

    /// <summary>Target resolution: absolute (leading slash) or relative to the source part.</summary>
    private static string Resolve(string sourcePart, string target)
    {
        // An absolute target such as /word/document.xml loses its slash so that it matches the zip
        // entry names.
        if (target.StartsWith("/", StringComparison.Ordinal)) return target.TrimStart('/');
        var slash = sourcePart.LastIndexOf('/');
        var components = new List<string>();
        // Resolution starts from the source part's folder. For example, source word/document.xml
        // with target ../customXml/item1.xml gives [word], then ".." pops it, and the result is
        // customXml/item1.xml. A ".." above the root is ignored.
        if (slash >= 0) components.AddRange(sourcePart[..slash].Split('/', StringSplitOptions.RemoveEmptyEntries));
        foreach (var part in target.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            if (part == "..") { if (components.Count > 0) components.RemoveAt(components.Count - 1); }
            else components.Add(part);
        }
        return string.Join("/", components);
    }

    // MARK: - XML I/O

    private static XDocument Parse(byte[] data)
    {
        using var ms = new MemoryStream(data);
        // PreserveWhitespace keeps the spaces inside text runs, so text that is written back keeps
        // its spacing.
        return XDocument.Load(ms, LoadOptions.PreserveWhitespace);
    }

    private static byte[] Serialize(XDocument doc)
    {
        using var ms = new MemoryStream();
        // Output is UTF-8 without a byte order mark, and the XML declaration is always written.
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = false };
        using (var writer = XmlWriter.Create(ms, settings)) doc.Save(writer);
        return ms.ToArray();
    }
}
