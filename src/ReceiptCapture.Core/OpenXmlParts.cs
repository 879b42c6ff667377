/*
 * The package plumbing that the Core's Office writers share: a zip part written from XML, the
 * content-types list that names each part's kind, and a relationships part.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace ReceiptCapture.Core;

internal static class OpenXmlParts
{
    private static readonly XNamespace Types = "http://schemas.openxmlformats.org/package/2006/content-types";
    private static readonly XNamespace Rels = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>The package's main relationship type, from the root to its first part.</summary>
    public const string OfficeDocument = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";

    /// <summary>Writes one XML part into the package.</summary>
    public static void Add(ZipArchive zip, string name, XElement root)
    {
        using var stream = zip.CreateEntry(name).Open();
        new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(stream);
    }

    /// <summary>[Content_Types].xml: relationships and plain XML by extension, then each named part's own type.</summary>
    public static void AddContentTypes(ZipArchive zip, params (string PartName, string ContentType)[] parts) =>
        Add(zip, "[Content_Types].xml", new XElement(Types + "Types",
            new XElement(Types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(Types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            parts.Select(p => new XElement(Types + "Override", new XAttribute("PartName", p.PartName), new XAttribute("ContentType", p.ContentType)))));

    /// <summary>A relationships part listing the given targets.</summary>
    public static void AddRelationships(ZipArchive zip, string name, params (string Id, string Type, string Target)[] items) =>
        Add(zip, name, new XElement(Rels + "Relationships", items.Select(i =>
            new XElement(Rels + "Relationship", new XAttribute("Id", i.Id), new XAttribute("Type", i.Type), new XAttribute("Target", i.Target)))));
}
