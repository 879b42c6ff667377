/*
 * Holds which kinds of hidden content a clean copy should drop, where every switch defaults to
 * true and is set once with init. Includes maps a finding's HiddenCategory onto these switches,
 * and any category without its own switch always counts as included. CleanResult reports back what
 * a copy removed. MarkupText reduces XML or HTML markup to one line of plain text.
 */
namespace ReceiptCapture.Core.HiddenContent;

/// <summary>
/// What to remove when producing a clean hidden content copy.
///
/// By default everything this app knows how to remove is removed. A user (or a
/// deployer's policy) turns an item off when the file still needs it, for example
/// leaving the comments in place because someone else still has to answer them.
/// </summary>
public sealed class CleanOptions
{
    public bool DocumentProperties { get; init; } = true;
    public bool Comments { get; init; } = true;
    public bool TrackedChanges { get; init; } = true;
    public bool HiddenText { get; init; } = true;
    public bool Attachments { get; init; } = true;
    public bool PreviewImages { get; init; } = true;
    /// <summary>
    /// This one switch covers both ordinary picture metadata in CleanFile and the Location category
    /// in Includes.
    /// </summary>
    public bool PictureMetadata { get; init; } = true;

    /// <summary>True if this category of item should be removed.</summary>
    public bool Includes(HiddenCategory category) => category switch
    {
        HiddenCategory.DocumentProperties => DocumentProperties,
        HiddenCategory.Comments => Comments,
        HiddenCategory.TrackedChanges => TrackedChanges,
        HiddenCategory.HiddenText => HiddenText,
        HiddenCategory.Attachments => Attachments,
        HiddenCategory.PreviewImage => PreviewImages,
        HiddenCategory.Location => PictureMetadata,
        _ => true,
    };
}

/// <summary>What a clean copy removed from the file, in descriptions safe to show.</summary>
public sealed record CleanResult(IReadOnlyList<string> Removed, string? Note = null);

/// <summary>Turns markup into plain text: tags removed, entities decoded, whitespace collapsed.</summary>
internal static class MarkupText
{
    /// <summary>
    /// Tags are replaced by a space, not removed, so text in adjacent elements such as
    /// "&lt;w:t&gt;a&lt;/w:t&gt;&lt;w:t&gt;b&lt;/w:t&gt;" doesn't run together as "ab".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Tags = new("<[^>]*>", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex Spaces = new(@"\s+", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Entities are decoded after the tags are gone, so an encoded "&amp;lt;b&amp;gt;" survives as
    /// the literal text "&lt;b&gt;". For example,
    /// "&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&amp;amp;c&lt;/p&gt;" becomes "a b&amp;c".
    /// </summary>
    public static string Strip(string xml) =>
        Spaces.Replace(System.Net.WebUtility.HtmlDecode(Tags.Replace(xml, " ")), " ").Trim();
}
