/*
 * One receipt in the history: the details a person checks and edits, the stored copy of the file
 * it came from with that file's hash, and the text read from it. It is bindable, because the list
 * and the editor show it, and it is saved as JSON by JsonReceiptStore.
 */
namespace ReceiptCapture.Core.Storage;

/// <summary>A receipt's details. Strings are never null, so searching them needs no checks.</summary>
public sealed class Receipt : ObservableObject
{
    /// <summary>Stays with the receipt through edits, so the edited copy can find its original.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    private string _vendor = "";
    public string Vendor { get => _vendor; set => SetProperty(ref _vendor, value ?? ""); }

    private DateTime _date = DateTime.Today;
    public DateTime Date { get => _date; set => SetProperty(ref _date, value); }

    private decimal _total;
    public decimal Total { get => _total; set => SetProperty(ref _total, value); }

    private decimal? _tax;
    public decimal? Tax { get => _tax; set => SetProperty(ref _tax, value); }

    private string _category = "Uncategorized";
    public string Category { get => _category; set => SetProperty(ref _category, value ?? ""); }

    private string _notes = "";
    public string Notes { get => _notes; set => SetProperty(ref _notes, value ?? ""); }

    private string _filePath = "";
    /// <summary>The stored copy of the original file, sealed once the vault has it.</summary>
    public string FilePath { get => _filePath; set => SetProperty(ref _filePath, value ?? ""); }

    private string _fileHash = "";
    /// <summary>The SHA-256 of the original file, which keeps the same file from being added twice.</summary>
    public string FileHash { get => _fileHash; set => SetProperty(ref _fileHash, value ?? ""); }

    private string _rawText = "";
    /// <summary>The text read from the file, kept so a search can find words that aren't in the details.</summary>
    public string RawText { get => _rawText; set => SetProperty(ref _rawText, value ?? ""); }

    private bool _needsReview;
    /// <summary>True until a person has looked the read details over and saved them.</summary>
    public bool NeedsReview { get => _needsReview; set => SetProperty(ref _needsReview, value); }

    /// <summary>A copy for the editor, with the same Id, so edits reach the list only on save.</summary>
    public Receipt Clone()
    {
        var copy = new Receipt();
        copy.CopyFrom(this);
        return copy;
    }

    /// <summary>Takes every field of <paramref name="other"/>, its Id included.</summary>
    public void CopyFrom(Receipt other)
    {
        Id = other.Id;
        Vendor = other.Vendor;
        Date = other.Date;
        Total = other.Total;
        Tax = other.Tax;
        Category = other.Category;
        Notes = other.Notes;
        FilePath = other.FilePath;
        FileHash = other.FileHash;
        RawText = other.RawText;
        NeedsReview = other.NeedsReview;
    }
}
