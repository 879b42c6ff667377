/*
 * The page rules of the Documents page's Pages tool: a typed order of pages, a set of pages to
 * delete or rotate, what is left after a delete, the reverse order, and a page's new rotation.
 * Page numbers start at 1, and mistakes come back as a plain sentence.
 */
namespace ReceiptCapture.Core.Documents;

/// <summary>Reading and applying page selections.</summary>
public static class PageSelection
{
    /// <summary>The pages in the order typed ("3, 1, 2, 5-7"); a page may appear more than once.</summary>
    public static bool TryParseOrder(string spec, int pageCount, out List<int> order, out string error)
    {
        order = new List<int>();
        if (!PageRanges.TryParseGroups(spec, pageCount, out var groups, out error)) return false;
        order = groups.SelectMany(g => g).ToList();
        return true;
    }

    /// <summary>
    /// A set of pages. With <paramref name="allowEmpty"/> a blank spec means every page, as the
    /// rotate box promises; without it a blank spec is a mistake.
    /// </summary>
    public static bool TryParseSet(string spec, int pageCount, bool allowEmpty, out ISet<int> pages, out string error)
    {
        if (allowEmpty && string.IsNullOrWhiteSpace(spec))
        {
            pages = new SortedSet<int>(Enumerable.Range(1, Math.Max(0, pageCount)));
            error = "";
            return true;
        }
        pages = new SortedSet<int>();
        if (!PageRanges.TryParseGroups(spec, pageCount, out var groups, out error)) return false;
        pages = new SortedSet<int>(groups.SelectMany(g => g));
        return true;
    }

    /// <summary>The pages left, in order, after removing <paramref name="remove"/>; false when none would be.</summary>
    public static bool TryKeepAfterDelete(ISet<int> remove, int pageCount, out List<int> keep, out string error)
    {
        keep = Enumerable.Range(1, Math.Max(0, pageCount)).Where(p => !remove.Contains(p)).ToList();
        if (keep.Count == 0)
        {
            error = "That would delete every page. A PDF needs at least one page left.";
            return false;
        }
        error = "";
        return true;
    }

    /// <summary>pageCount, pageCount − 1, … 1.</summary>
    public static List<int> Reverse(int pageCount) => Enumerable.Range(1, Math.Max(0, pageCount)).Reverse().ToList();

    /// <summary>The rotation after turning by <paramref name="degrees"/>: 0, 90, 180 or 270.</summary>
    public static int Rotated(int currentRotate, int degrees)
    {
        var sum = ((currentRotate + degrees) % 360 + 360) % 360;
        return sum / 90 * 90;
    }
}
