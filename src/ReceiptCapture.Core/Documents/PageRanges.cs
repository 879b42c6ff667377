/*
 * Reads the page lists typed on the Documents page ("1-3, 5, 8-") against a PDF's page count, and
 * cuts a document into equal chunks. Every mistake comes back as a plain sentence rather than an
 * exception, because the view model shows it as it is. Page numbers start at 1.
 */
using System.Globalization;

namespace ReceiptCapture.Core.Documents;

/// <summary>Page groups for splitting a PDF into several files.</summary>
public static class PageRanges
{
    /// <summary>
    /// Each comma-separated item is one output file: "1-3, 5, 8-" gives [1,2,3], [5] and [8 … last].
    /// False, with the reason in <paramref name="error"/>, for a blank spec, a page outside
    /// 1…<paramref name="pageCount"/>, a backwards range or anything unreadable.
    /// </summary>
    public static bool TryParseGroups(string spec, int pageCount, out List<List<int>> groups, out string error)
    {
        groups = new List<List<int>>();
        var items = (spec ?? "").Split(',').Select(i => i.Trim()).Where(i => i.Length > 0).ToList();
        if (items.Count == 0)
        {
            error = "Type the pages, for example 1-3, 5, 8-.";
            return false;
        }
        foreach (var item in items)
        {
            if (!TryParseItem(item, pageCount, out var from, out var to, out error)) return false;
            groups.Add(Enumerable.Range(from, to - from + 1).ToList());
        }
        error = "";
        return true;
    }

    /// <summary>Chunks of <paramref name="n"/> pages in order; the last one may be shorter.</summary>
    public static List<List<int>> EveryN(int n, int pageCount) =>
        Enumerable.Range(1, Math.Max(0, pageCount)).Chunk(Math.Max(1, n)).Select(c => c.ToList()).ToList();

    /// <summary>One item: "5", "2-4", or "8-" for page 8 to the end.</summary>
    internal static bool TryParseItem(string item, int pageCount, out int from, out int to, out string error)
    {
        from = to = 0;
        var dash = item.IndexOf('-');
        var first = dash < 0 ? item : item[..dash].Trim();
        var second = dash < 0 ? item : item[(dash + 1)..].Trim();
        var readable = int.TryParse(first, NumberStyles.None, CultureInfo.InvariantCulture, out from);
        if (second.Length == 0) to = pageCount;   // "8-" runs to the last page
        else readable &= int.TryParse(second, NumberStyles.None, CultureInfo.InvariantCulture, out to);
        if (!readable)
        {
            error = $"\"{item}\" isn't a page or a range of pages. Use numbers such as 5 or 2-4.";
            return false;
        }
        foreach (var page in new[] { from, to })
        {
            if (page < 1 || page > pageCount)
            {
                error = $"There is no page {page}: this PDF has pages 1 to {pageCount}.";
                return false;
            }
        }
        if (to < from)
        {
            error = $"\"{item}\" runs backwards. Write the lower page first, as {to}-{from}.";
            return false;
        }
        error = "";
        return true;
    }
}
