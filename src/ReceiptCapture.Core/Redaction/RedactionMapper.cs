/*
 * Turns one page's recognised words into black-out rectangles. The words are first joined into
 * page text, with one character span per word. Each match found in that text is mapped back to
 * every word whose span overlaps it, and becomes one padded rectangle per text line it touches.
 * Afterwards, boxes beside an SSN label whose digits were not read are added, unless an SSN region
 * already overlaps them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ReceiptCapture.Core.Redaction;

public static class RedactionMapper
{
    public static List<RedactionRegion> FindRegions(int page, IReadOnlyList<WordBox> words,
        FindOptions options, double padding = 3)
    {
        var built = PageTextBuilder.Build(words);
        var ordered = built.Words;
        var spans = built.Spans;
        var text = built.Text;

        var matches = SensitiveDataFinder.Find(text, options, LabeledFieldFinder.Find(built, options));
        var regions = new List<RedactionRegion>();

        foreach (var match in matches)
        {
            // The overlap test treats spans as half-open, so a word spanning [10,14) and a match
            // spanning [14,20) do not overlap, and neighbouring words stay uncovered.
            var boxes = Enumerable.Range(0, ordered.Count)
                .Where(i => spans[i].Start < match.End && match.Start < spans[i].End)
                .Select(i => ordered[i])
                .ToList();

            // Grouping by line splits a match that wraps over two lines into two tight rectangles,
            // instead of one that also blacks out the gap between them.
            foreach (var lineGroup in boxes.GroupBy(w => w.Line))
            {
                // Only the top and left edges are clamped at zero; right and bottom can pass the
                // page edge. For example, X=1 with padding 3 gives x=0.
                var x = Math.Max(0, lineGroup.Min(w => w.X) - padding);
                var y = Math.Max(0, lineGroup.Min(w => w.Y) - padding);
                var right = lineGroup.Max(w => w.X + w.Width) + padding;
                var bottom = lineGroup.Max(w => w.Y + w.Height) + padding;
                regions.Add(new RedactionRegion(page, match.Kind,
                    text.Substring(match.Start, match.Length), x, y, right - x, bottom - y));
            }
        }

        // Boxes beside an SSN label whose digits were not read: when no SSN region
        // already covers one, cover the whole box and say in the region what was assumed.
        foreach (var box in LabeledFieldFinder.FindUnreadSsnBoxes(built, options))
        {
            // The intersection test is strict, so a box that only touches an SSN region's edge
            // counts as uncovered.
            var covered = regions.Any(r => r.Kind == SensitiveKind.Ssn &&
                r.X < box.X + box.Width && box.X < r.X + r.Width &&
                r.Y < box.Y + box.Height && box.Y < r.Y + r.Height);
            if (!covered)
                regions.Add(new RedactionRegion(page, box.Kind,
                    "[box under the label; its digits were not read]",
                    Math.Max(0, box.X), Math.Max(0, box.Y), box.Width, box.Height));
        }

        return regions;
    }
}
