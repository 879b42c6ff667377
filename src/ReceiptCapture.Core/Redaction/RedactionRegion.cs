/*
 * Holds one black-out rectangle and the reason it exists. Its Approved flag raises change
 * notifications through SetProperty, so a review screen can toggle it, and a null Kind marks a
 * hand-drawn box.
 */

namespace ReceiptCapture.Core.Redaction;

/// <summary>
/// A rectangle to black out on one page, with the reason it is there.
/// Coordinates are in points, top-left origin, like <see cref="WordBox"/>.
/// </summary>
public sealed class RedactionRegion : ObservableObject
{
    /// <summary>
    /// New regions start approved, so they are blacked out unless a reviewer clears the flag.
    /// </summary>
    private bool _approved = true;

    public RedactionRegion(int page, SensitiveKind? kind, string matchedText,
        double x, double y, double width, double height)
    {
        Page = page;
        Kind = kind;
        MatchedText = matchedText;
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public int Page { get; }
    public SensitiveKind? Kind { get; }
    public string MatchedText { get; }
    public double X { get; }
    public double Y { get; }
    public double Width { get; }
    public double Height { get; }

    public bool IsManual => Kind is null;

    public bool Approved
    {
        get => _approved;
        set => SetProperty(ref _approved, value);
    }

    public string Description => Kind is null ? "Hand-drawn box" : SensitiveKindInfo.DisplayName(Kind.Value);

    /// <summary>
    /// Page is zero-based but shown one-based, so page 0 reads "p1". Newlines in the matched text
    /// are replaced so the label stays on one line.
    /// </summary>
    public string Label => IsManual
        ? $"p{Page + 1} · Hand-drawn box"
        : $"p{Page + 1} · {Description} · {MatchedText.Replace('\n', ' ')}";
}
