/*
 * Compares two word lists and returns the changes as ordered runs of kept, removed and added
 * words. Compare turns each word into a number, trims the words that match at the front and back,
 * and sends only the middle to Myers. If the change needs more edits than maxChanges allows, the
 * middle is reported as removed and then added in full, and TooDifferent is set. Both Compare and
 * Myers pass their segments through Merge. Merge joins runs of the same kind and puts each delete
 * ahead of its insert.
 */
namespace ReceiptCapture.Core.Comparison;

/// <summary>One span of the comparison, tagged as unchanged, removed, or added.</summary>
public enum DiffKind
{
    Equal,
    Delete,
    Insert,
}

/// <summary>
/// The outcome of a comparison: the segments in order, and whether the two versions were
/// too far apart for the difference to be worked out exactly.
/// </summary>
public sealed record DiffResult(IReadOnlyList<DiffSegment> Segments, bool TooDifferent)
{
    // The word counts are computed from the segments rather than stored, since two places
    // counting the same words is the kind of thing that quietly disagrees.
    public int Unchanged => Segments.Where(s => s.Kind == DiffKind.Equal).Sum(s => s.OldCount);
    /// <summary>
    /// A Delete segment has a NewCount of zero and an Insert has an OldCount of zero, so each total
    /// reads the side that holds the words.
    /// </summary>
    public int Removed => Segments.Where(s => s.Kind == DiffKind.Delete).Sum(s => s.OldCount);
    public int Added => Segments.Where(s => s.Kind == DiffKind.Insert).Sum(s => s.NewCount);
}

/// <summary>
/// TextDiff lines up the words of two pieces of text and says what has changed.
/// A contract is compared version against version, so the answer is a short
/// list of what came out and what went in, not a pair of documents repeated in
/// full. The comparison is on whole words: what differs is reported, so one
/// letter changed shows the word it was in.
/// </summary>
public static class TextDiff
{
    /// <summary>
    /// This limits how many edits Myers explores before it gives up, which bounds both its time and
    /// the snapshots it keeps.
    /// </summary>
    public const int DefaultMaxChanges = 4000;

    /// <summary>
    /// Compare returns the segments that turn one list of words into the other.
    /// Both sides are compared by value and a word that occurs on both sides is
    /// the same word. Callers split the text into words, so this works with
    /// lists rather than one string.
    /// </summary>
    /// <remarks>
    /// The output is a sequence of segments in order: Equal runs, Delete runs (words only in the
    /// original) and Insert runs (words only in the revised).
    /// A difference larger than maxChanges is not worked out fully: the whole of the differing
    /// middle is reported as removed and again as added, while the identical beginning and end
    /// still show as unchanged. That call is what TooDifferent records.
    /// </remarks>
    public static DiffResult Compare(
        IReadOnlyList<string> original,
        IReadOnlyList<string> revised,
        int maxChanges = DefaultMaxChanges)
    {
        // Each distinct word gets one number so the comparison works on numbers rather than
        // on words. The same word on both sides is the same number.
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        // Both lists share one dictionary, so the numbers run 0, 1, 2 in order of first appearance
        // across both lists. Ordinal comparison makes "Fee" and "fee" different words.
        var a = Intern(original, ids);
        var b = Intern(revised, ids);

        // A word at the front that is the same on both sides needs no comparison at all, and
        // neither does one at the back. Whatever is left is what actually changed.
        var head = 0;
        while (head < a.Length && head < b.Length && a[head] == b[head]) head++;
        var tail = 0;
        // The tail scan stops short of the head so no word is counted twice. For "a b a" against
        // "a a", head is 1 and tail is 1, leaving a middle of [b] against an empty one, which
        // becomes a single Delete.
        while (tail < a.Length - head && tail < b.Length - head
                && a[a.Length - 1 - tail] == b[b.Length - 1 - tail]) tail++;
        // These are views into the interned arrays indexed from zero, which is why Myers' segments
        // are shifted by head afterwards.
        var middleA = new ArraySegment<int>(a, head, a.Length - head - tail);
        var middleB = new ArraySegment<int>(b, head, b.Length - head - tail);
        var edits = new List<DiffSegment>();
        if (head > 0) edits.Add(new DiffSegment(DiffKind.Equal, 0, head, 0, head));

        var tooDifferent = false;
        // When both middles are empty the texts are identical, and only the head run is produced,
        // or nothing at all when both lists are empty.
        if (middleA.Count == 0 && middleB.Count > 0)
        {
            edits.Add(new DiffSegment(DiffKind.Insert, head, 0, head, middleB.Count));
        }
        else if (middleB.Count == 0 && middleA.Count > 0)
        {
            edits.Add(new DiffSegment(DiffKind.Delete, head, middleA.Count, head, 0));
        }
        else if (middleA.Count > 0)
        {
            var changes = Myers(middleA, middleB, maxChanges);
            if (changes == null)
            {
                // Too far apart to work out exactly. The two stay readable: the old words are
                // all shown as removed and the new words all as added, rather than anyone
                // waiting for a comparison that will not finish.
                tooDifferent = true;
                edits.Add(new DiffSegment(DiffKind.Delete, head, middleA.Count, head, 0));
                // The Insert's old position is the point just after the removed words.
                edits.Add(new DiffSegment(DiffKind.Insert, head + middleA.Count, 0, head, middleB.Count));
            }
            else
            {
                foreach (var d in changes) edits.Add(d with { OldStart = d.OldStart + head, NewStart = d.NewStart + head });
            }
        }
        // The tail run starts at length minus tail on each side.
        if (tail > 0) edits.Add(new DiffSegment(DiffKind.Equal, a.Length - tail, tail, b.Length - tail, tail));
        return new DiffResult(Merge(edits), tooDifferent);
    }

    private static int[] Intern(IReadOnlyList<string> words, Dictionary<string, int> ids)
    {
        var result = new int[words.Count];
        for (var i = 0; i < words.Count; i++)
        {
            if (!ids.TryGetValue(words[i], out var id))
            {
                // Numbers are handed out densely, so the current count is always the next unused
                // one.
                id = ids.Count;
                ids[words[i]] = id;
            }
            result[i] = id;
        }
        return result;
    }

    /// <summary>Joins adjacent runs of the same kind, since a run is what the report draws as one highlighted stretch.</summary>
    private static List<DiffSegment> Merge(List<DiffSegment> edits)
    {
        var result = new List<DiffSegment>();
        foreach (var d in edits)
        {
            // Segments with no words are dropped here, such as an empty head or a zero-length run.
            if (d.OldCount == 0 && d.NewCount == 0) continue; // empty segment
            if (result.Count > 0 && result[result.Count - 1].Kind == d.Kind)
            {
                var last = result[result.Count - 1];
                // The joined run keeps the start positions of the first run and adds the counts
                // together.
                result[result.Count - 1] = last with
                {
                    OldCount = last.OldCount + d.OldCount,
                    NewCount = last.NewCount + d.NewCount
                };
            }
            else result.Add(d);
        }
        // An insert runs directly into a delete. Swap the two so every change
        // reads delete first, then the words that replace it, which puts the words
        // that were there before ahead of the ones that are there now.
        for (var i = 0; i + 1 < result.Count; i++)
        {
            // This is a single pass that swaps adjacent pairs and does not re-merge afterwards.
            if (result[i].Kind == DiffKind.Insert && result[i + 1].Kind == DiffKind.Delete)
            {
                (result[i], result[i + 1]) = (result[i + 1], result[i]);
            }
        }
        return result;
    }

    /// <summary>
    /// The working-out itself, in the standard algorithm: it reads along the
    /// diagonals of the two lists, finds where they come together, then walks
    /// the snapshots back to say what happened at each step. It compares numbers
    /// rather than words. Returns null when more than maxChanges edits would be needed.
    /// </summary>
    private static List<DiffSegment>? Myers(ArraySegment<int> a, ArraySegment<int> b, int maxChanges)
    {
        var n = a.Count;
        var m = b.Count;
        // An edit script never needs more than n + m edits, so whenever maxChanges is at least
        // that, a path is always found.
        var max = Math.Min(n + m, maxChanges);
        // Diagonal k is stored at v[size + k]. That covers k from -max-1 to max+1 within the
        // 2*max+3 slots.
        var size = max + 1;
        var v = new int[2 * max + 3];
        var snapshots = new List<int[]>();
        var found = -1;
        for (var d = 0; d <= max && found < 0; d++)
        {
            // Before round d runs, this saves v for diagonals -d-1 to d+1 at index k+d+1. The walk
            // back reads those saved values to repeat each choice.
            var snapshot = new int[2 * d + 3];
            Array.Copy(v, size - d - 1, snapshot, 0, 2 * d + 3);
            snapshots.Add(snapshot);
            for (var k = -d; k <= d; k += 2)
            {
                // Each point is reached either from diagonal k+1 by an insert, keeping x, or from
                // k-1 by a delete, adding one to x. In round zero v is all zeros, so x starts at
                // 0.
                var x = k == -d || (k != d && v[size + k - 1] < v[size + k + 1])
                    ? v[size + k + 1]
                    : v[size + k - 1] + 1;
                var y = x - k;
                // This follows matching words diagonally for free.
                while (x < n && y < m && a[x] == b[y]) { x++; y++; }
                v[size + k] = x;
                // Both ends are reached, so d is the smallest number of edits.
                if (x >= n && y >= m)
                {
                    found = d;
                    break;
                }
            }
        }
        if (found < 0) return null; // more edits than the limit allows

        var path = new List<(DiffKind Kind, int OldIndex, int NewIndex)>();
        var i = n;
        var j = m;
        // For a=[x] and b=[y], the search ends at d=2. The walk back records Insert at (1,0) and
        // then Delete at (0,0), which reversed reads: delete x, insert y.
        for (var d = found; d > 0; d--)
        {
            var prev = snapshots[d];
            var k = i - j;
            // This is the same rule as the forward pass, applied to the saved state, so it picks
            // the step the search actually took.
            var backByInsert = k == -d || (k != d && prev[k - 1 + d + 1] < prev[k + 1 + d + 1]);
            var prevK = backByInsert ? k + 1 : k - 1;
            var prevX = prev[prevK + d + 1];
            var prevY = prevX - prevK;
            // The point just after the edit, where that round's run of matches began.
            var midX = backByInsert ? prevX : prevX + 1;
            var midY = midX - k;
            while (i > midX && j > midY)
            {
                i--;
                j--;
                path.Add((DiffKind.Equal, i, j));
            }
            // Steps are recorded at the position before the edit: a Delete removes a[prevX] and an
            // Insert adds b[prevY].
            path.Add(backByInsert ? (DiffKind.Insert, prevX, prevY) : (DiffKind.Delete, prevX, prevY));
            i = prevX;
            j = prevY;
        }
        // These are the matches found in round zero, before the first edit.
        while (i > 0 && j > 0)
        {
            i--;
            j--;
            path.Add((DiffKind.Equal, i, j));
        }
        // Steps were gathered from the end backwards.
        path.Reverse();

        var result = new List<DiffSegment>();
        foreach (var step in path)
        {
            DiffSegment d = step.Kind switch
            {
                DiffKind.Equal => new DiffSegment(DiffKind.Equal, step.OldIndex, 1, step.NewIndex, 1),
                DiffKind.Delete => new DiffSegment(DiffKind.Delete, step.OldIndex, 1, step.NewIndex, 0),
                _ => new DiffSegment(DiffKind.Insert, step.OldIndex, 0, step.NewIndex, 1),
            };
            result.Add(d);
        }
        // Single-word steps become runs here.
        return Merge(result);
    }
}
