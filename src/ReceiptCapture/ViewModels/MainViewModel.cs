/*
 * Backs the main receipts window: it loads saved receipts, seals any leftover plain files and
 * exposes a filtered, date-sorted view with a running summary. Imports go through hashing, an
 * encrypted copy into the store, text reading and parsing, and end up as receipts that need
 * review. Edits are made on a cloned Draft and copied back by Save. Every change to the list is
 * followed by Persist, a view refresh and a summary update. Dialogs and file pickers come in as
 * delegates set by the window, and a null delegate counts as cancelled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ReceiptCapture.Core;
using ReceiptCapture.Core.Export;
using ReceiptCapture.Core.Parsing;
using ReceiptCapture.Core.Security;
using ReceiptCapture.Core.Storage;
using ReceiptCapture.Services;

namespace ReceiptCapture.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Sentinel shown first in the filter list. Matches treats it as "no category filter" by
    /// comparing against this exact string.
    /// </summary>
    private const string AllCategories = "All categories";

    private readonly IReceiptStore _store;
    private readonly IOcrService _ocr;

    private Receipt? _selected;
    private string _searchText = "";
    private string _categoryFilter = AllCategories;
    private DateTime? _fromDate;
    private DateTime? _toDate;
    /// <summary>
    /// Disables the add, save and delete commands through their can-execute checks, and makes
    /// ImportFilesAsync return at once so two imports can't overlap.
    /// </summary>
    private bool _isBusy;
    private string _status = "Drop receipts or invoices anywhere on this window to get started.";
    private string _summary = "";

    private ImageSource? _previewImage;
    /// <summary>
    /// Path of the last preview request, so that re-selecting the same file doesn't reload an image
    /// that is already on screen.
    /// </summary>
    private string? _previewPath;

    /// <summary>
    ///     Tells async preview loads apart. The user can pick a different receipt before a load
    ///     finishes - so only the most recent request is allowed to write to the screen.
    /// </summary>
    private int _previewVersion;

    public MainViewModel(IReceiptStore store, IOcrService ocr)
    {
        _store = store;
        _ocr = ocr;

        List<Receipt> loaded;
        try
        {
            // Store and LockStoredFiles run before the collection is built, so the list starts out
            // holding the sealed paths.
            loaded = store.Load();
        }
        catch (Exception exception)
        {
            loaded = new List<Receipt>();
            _status = $"Couldn't read your saved receipts: {exception.Message}";
        }

        // A load problem reported by the JSON store replaces whatever status message was set
        // earlier.
        if (store is JsonReceiptStore json && json.LoadProblem is { } problem)
            _status = problem;

        LockStoredFiles(loaded, store);

        Receipts = new ObservableCollection<Receipt>(loaded);
        // Default categories come first, so on a case-insensitive duplicate the default spelling
        // wins over a stored one.
        var categories = Categories.Default
            .Concat(loaded.Select(r => r.Category))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        CategoryChoices = new ObservableCollection<string>(categories);
        FilterCategories = new ObservableCollection<string>(new[] { AllCategories }.Concat(categories));

        View = CollectionViewSource.GetDefaultView(Receipts);
        View.SortDescriptions.Add(new SortDescription(nameof(Receipt.Date), ListSortDirection.Descending));
        View.Filter = Matches;

        // Subscribed only after the initial fill, so the starting list raises no events. That is
        // why UpdateSummary is called explicitly at the end of the constructor.
        Receipts.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsEmpty));
            UpdateSummary();
        };

        AddFilesCommand = new RelayCommand(async () => await AddFilesAsync(), () => !IsBusy);
        NewCommand = new RelayCommand(NewEntry, null);
        SaveCommand = new RelayCommand(Save, () => !IsBusy);
        DeleteCommand = new RelayCommand(Delete, () => !IsBusy);
        ExportCommand = new RelayCommand(Export, null);
        OpenOriginalCommand = new RelayCommand(OpenOriginal, () => !string.IsNullOrEmpty(Draft.FilePath));
        ClearFiltersCommand = new RelayCommand(ClearFilters, null);

        UpdateSummary();
    }

    /// <summary>Supplied by the window so this class stays UI-agnostic and testable.</summary>
    public Action<string>? ShowMessage { get; set; }
    /// <summary>
    /// Returns true only when the user agrees. If it is left null, Delete treats the answer as no.
    /// </summary>
    public Func<string, bool>? Confirm { get; set; }
    public Func<string?>? PickExportPath { get; set; }
    /// <summary>
    /// Null or an empty array means the user cancelled.
    /// </summary>
    public Func<string[]?>? PickFiles { get; set; }

    public ObservableCollection<Receipt> Receipts { get; }
    public ICollectionView View { get; }
    public ObservableCollection<string> CategoryChoices { get; }
    public ObservableCollection<string> FilterCategories { get; }

    /// <summary>
    /// Raised from the CollectionChanged handler, since the getter has no backing field of its own.
    /// </summary>
    public bool IsEmpty => Receipts.Count == 0;

    public Receipt? Selected
    {
        get => _selected;
        set
        {
            if (!SetProperty(ref _selected, value)) return;
            // Clearing the selection keeps the current Draft. Edits go to a clone, so the list row
            // only changes on Save.
            if (value is not null) Draft = value.Clone();
        }
    }

    /// <summary>The editable copy. "Save" copies it back.</summary>
    public Receipt Draft
    {
        get => _draft;
        private set
        {
            // Each new Draft starts a preview load. The returned task is discarded on purpose,
            // because stale results are filtered by _previewVersion.
            if (SetProperty(ref _draft, value))
                _ = RefreshPreviewAsync(value.FilePath);
        }
    }

    private Receipt _draft = new();

    public ImageSource? PreviewImage
    {
        get => _previewImage;
        private set
        {
            if (SetProperty(ref _previewImage, value))
                OnPropertyChanged(nameof(HasPreview));
        }
    }

    public bool HasPreview => _previewImage is not null;

    private async Task RefreshPreviewAsync(string path)
    {
        // A reload still happens for the same path when no image is showing, for example after an
        // earlier load returned null.
        if (path == _previewPath && _previewImage is not null) return;

        _previewPath = path;
        // Example: selecting A takes version 1 and then B takes version 2. When A's load finishes,
        // 1 ≠ 2, so its image is dropped.
        var version = ++_previewVersion;

        PreviewImage = null;

        var image = await PreviewLoader.LoadAsync(path);
        if (version == _previewVersion) PreviewImage = image;
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value ?? "")) RefreshFilter();
        }
    }

    public string CategoryFilter
    {
        get => _categoryFilter;
        set
        {
            if (SetProperty(ref _categoryFilter, value ?? AllCategories)) RefreshFilter();
        }
    }

    public DateTime? FromDate
    {
        get => _fromDate;
        set
        {
            if (SetProperty(ref _fromDate, value)) RefreshFilter();
        }
    }

    public DateTime? ToDate
    {
        get => _toDate;
        set
        {
            if (SetProperty(ref _toDate, value)) RefreshFilter();
        }
    }

    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string Summary { get => _summary; private set => SetProperty(ref _summary, value); }

    public ICommand AddFilesCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand OpenOriginalCommand { get; }
    public ICommand ClearFiltersCommand { get; }

    private async Task AddFilesAsync()
    {
        var paths = PickFiles?.Invoke();
        if (paths is { Length: > 0 })
            await ImportFilesAsync(paths);
    }

    /// <summary>Accepts files or whole folders (used by both the picker and drag-and-drop).</summary>
    public async Task ImportFilesAsync(IEnumerable<string> paths)
    {
        // A second drop or pick while an import is running is ignored silently.
        if (IsBusy) return;

        var expanded = ExpandPaths(paths).ToList();
        // Paths that don't exist were already dropped by ExpandPaths, so they don't count as
        // skipped here.
        var files = expanded.Where(WindowsOcrService.IsSupported).ToList();

        var problems = new List<string>();
        if (expanded.Count > files.Count)
            problems.Add($"{expanded.Count - files.Count} file(s) skipped: only images (PNG, JPG, BMP, GIF, TIFF) and PDFs are supported.");

        if (files.Count == 0)
        {
            if (problems.Count > 0) ShowMessage?.Invoke(string.Join(Environment.NewLine, problems));
            return;
        }

        IsBusy = true;
        var imported = 0;
        Receipt? last = null;

        try
        {
            for (var i = 0; i < files.Count; i++)
            {
                var file = files[i];
                var name = Path.GetFileName(file);
                Status = $"Reading {name} ({i + 1} of {files.Count})…";

                try
                {
                    var hash = await Task.Run(() => FileHasher.Sha256(file));
                    // Receipts added earlier in this same loop are already in the list. Dropping
                    // the same file twice in one batch therefore reports the second one as already
                    // imported.
                    if (Receipts.Any(r => r.FileHash == hash))
                    {
                        problems.Add($"{name}: already imported.");
                        continue;
                    }

                    var stored = CopyIntoStore(file, hash);

                    var text = "";
                    try
                    {
                        // A failed text read still produces a receipt, with empty RawText, so the
                        // user can fill it in by hand.
                        text = await _ocr.ExtractTextAsync(file);
                    }
                    catch (Exception exception)
                    {
                        problems.Add($"{name}: couldn't read the text automatically ({exception.Message}). " +
                                     "You can still fill in the details by hand.");
                    }

                    var parsed = ReceiptParser.Parse(text, null);
                    var receipt = new Receipt
                    {
                        Vendor = parsed.Vendor ?? "",
                        Date = parsed.Date ?? DateTime.Today,
                        Total = parsed.Total ?? 0m,
                        Tax = parsed.Tax,
                        Category = parsed.Category ?? "Uncategorized",
                        FilePath = stored,
                        FileHash = hash,
                        RawText = text,
                        NeedsReview = true
                    };

                    // Registered before adding so the new category is already in both lists when
                    // the row appears.
                    EnsureCategory(receipt.Category);
                    Receipts.Add(receipt);
                    last = receipt;
                    imported++;
                }
                catch (Exception exception)
                {
                    problems.Add($"{name}: {exception.Message}");
                }
            }

            if (imported > 0)
            {
                // Saved once for the whole batch rather than once per file. After that, the last
                // imported receipt is selected so its Draft and preview open.
                Persist();
                View.Refresh();
                UpdateSummary();
                if (last is not null) Selected = last;
            }

            Status = imported == 0
                ? "Nothing was imported."
                : $"Imported {imported} file(s). Check the details on the right, then press Save.";
        }
        finally
        {
            IsBusy = false;
        }

        // Shown after the finally block, so IsBusy is already false when the message box appears.
        if (problems.Count > 0)
            ShowMessage?.Invoke(string.Join(Environment.NewLine + Environment.NewLine, problems));
    }

    private static IEnumerable<string> ExpandPaths(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                // Only files directly inside the folder are listed, not files in subfolders.
                foreach (var file in Directory.EnumerateFiles(path))
                    yield return file;
            }
            else if (File.Exists(path))
            {
                yield return path;
            }
        }
    }

    private static string CopyIntoStore(string source, string hash)
    {
        // Sealed with a name derived from the file's hash.
        Directory.CreateDirectory(AppPaths.ReceiptsDir);
        // Example: photo.JPG becomes the first 16 characters of its hash plus ".jpg.aegis".
        // Identical content maps to the same name, and the hash check above keeps that from being
        // imported twice.
        var destination = Path.Combine(AppPaths.ReceiptsDir,
            hash[..16] + Path.GetExtension(source).ToLowerInvariant() + ".aegis");
        AppVault.Instance.EncryptFile(source, destination);
        return destination;
    }

    /// <summary>
    /// The separator is appended so a sibling folder sharing the prefix, such as a folder named
    /// like ReceiptsDir plus "2", does not count as inside.
    /// </summary>
    private static bool IsInsideStore(string path) =>
        Path.GetFullPath(path).StartsWith(Path.GetFullPath(AppPaths.ReceiptsDir) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    ///     Seals any receipt files still saved as plain files (data from before encryption was added).
    ///     Called once at startup.
    /// </summary>
    private static void LockStoredFiles(List<Receipt> receipts, IReceiptStore store)
    {
        var converted = new List<string>();

        foreach (var receipt in receipts)
        {
            var original = receipt.FilePath;
            if (string.IsNullOrEmpty(original) || Vault.IsSealedPath(original)) continue;

            try
            {
                // Plain files outside the store are left alone, because they are the user's own
                // files.
                if (!IsInsideStore(original) || !File.Exists(original)) continue;

                var sealedPath = original + ".aegis";
                AppVault.Instance.EncryptFile(original, sealedPath);
                // A plain file is counted as converted only after its sealed copy verifies.
                AppVault.Instance.Verify(sealedPath);

                converted.Add(original);
                receipt.FilePath = sealedPath;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or VaultException)
            {
                // That one file stays on disk as-is.
            }
        }

        if (converted.Count == 0) return;

        try
        {
            // The new paths are written before any plain file is deleted. If saving fails, the
            // plain files remain while the in-memory receipts already point at the sealed copies.
            store.Save(receipts);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or VaultException)
        {
            return; // Keep the plain file until the pointer is saved.
        }

        foreach (var path in converted)
        {
            try { File.Delete(path); }
            catch (IOException) { /* an orphan is harmless */ }
            catch (UnauthorizedAccessException) { }
        }
    }

    private void NewEntry()
    {
        Selected = null;
        Draft = new Receipt();
        Status = "New entry. Fill in the details and press Save.";
    }

    private void Save()
    {
        var draft = Draft;
        // Vendor is the only required field.
        if (string.IsNullOrWhiteSpace(draft.Vendor))
        {
            ShowMessage?.Invoke("Please enter a vendor before saving.");
            return;
        }

        draft.NeedsReview = false;

        // Matching is by Id. A draft from NewEntry has an Id not yet in the list, so a clone is
        // added rather than the Draft itself, which keeps the list and the editor from sharing one
        // object.
        var existing = Receipts.FirstOrDefault(r => r.Id == draft.Id);
        if (existing is null)
        {
            existing = draft.Clone();
            Receipts.Add(existing);
        }
        else
        {
            existing.CopyFrom(draft);
        }

        EnsureCategory(existing.Category);
        Persist();
        View.Refresh();
        UpdateSummary();
        Status = $"Saved {existing.Vendor} ({existing.Total.ToString("C", CultureInfo.CurrentCulture)}).";

        // Move straight on to anything else that needs a look.
        var next = View.Cast<Receipt>().FirstOrDefault(r => r.NeedsReview && r.Id != existing.Id);
        Selected = next ?? existing;
    }

    private void Delete()
    {
        var stored = Receipts.FirstOrDefault(r => r.Id == Draft.Id);
        // An unsaved new entry has nothing stored, so it is simply discarded without asking.
        if (stored is null)
        {
            Selected = null;
            Draft = new Receipt();
            return;
        }

        var ok = Confirm?.Invoke(
            $"Delete the receipt from \"{stored.Vendor}\"?\n\nThis also removes the app's stored copy of the file.") == true;
        if (!ok) return;

        // The removal raises CollectionChanged, which updates IsEmpty and the summary, before the
        // file is deleted and the list saved.
        Receipts.Remove(stored);
        DeleteStoredFile(stored.FilePath);
        Persist();
        Selected = null;
        Draft = new Receipt();
        Status = "Deleted.";
    }

    private static void DeleteStoredFile(string path)
    {
        if (string.IsNullOrEmpty(path)) return;

        // Only ever delete files the app stored itself - never something the user pointed us at.
        try
        {
            var full = Path.GetFullPath(path);
            // Same separator rule as IsInsideStore, checked here again on the full path.
            if (!full.StartsWith(Path.GetFullPath(AppPaths.ReceiptsDir) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)) return;
            if (File.Exists(full)) File.Delete(full);
        }
        catch (IOException) { /* leaving an orphan is harmless */ }
        catch (UnauthorizedAccessException) { }
    }

    private void OpenOriginal()
    {
        var path = Draft.FilePath;
        // For a sealed receipt this checks the sealed file itself, before it is opened to a temp
        // copy.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            ShowMessage?.Invoke("The original file couldn't be found.");
            return;
        }

        try
        {
            // Sealed files must be opened as clear bytes in a temp folder - the registered
            // application for the extension reads ordinary image/PDF bytes.
            if (Vault.IsSealedPath(path)) path = AppVault.OpenToTemp(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is IOException or VaultException
            or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ShowMessage?.Invoke($"Couldn't open the original file: {exception.Message}");
        }
    }

    private void Export()
    {
        // Exports exactly what the list shows: filtered, and sorted newest first.
        var rows = View.Cast<Receipt>().ToList();
        if (rows.Count == 0)
        {
            ShowMessage?.Invoke("There's nothing to export. (Only the receipts currently shown in the list are exported, so check your filters.)");
            return;
        }

        var path = PickExportPath?.Invoke();
        if (path is null) return;

        try
        {
            // Only a case-insensitive ".xlsx" extension picks the spreadsheet writer. Any other
            // extension gets CSV.
            if (Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                XlsxExporter.Export(rows, path);
            else
                CsvExporter.Export(rows, path);

            Status = $"Exported {rows.Count} receipt(s) to {path}";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowMessage?.Invoke($"Couldn't write the file. Is it open in Excel?\n\n{exception.Message}");
        }
    }

    private bool Matches(object item)
    {
        if (item is not Receipt receipt) return false;

        if (_categoryFilter != AllCategories &&
            !string.Equals(receipt.Category, _categoryFilter, StringComparison.OrdinalIgnoreCase))
            return false;

        // Both bounds compare calendar days only, so the range is inclusive. A receipt timed late
        // on the ToDate day still passes.
        if (_fromDate is { } from && receipt.Date.Date < from.Date) return false;
        if (_toDate is { } to && receipt.Date.Date > to.Date) return false;

        var search = _searchText.Trim();
        if (search.Length > 0)
        {
            // The amount is matched as text. In a culture with a point as decimal separator, a
            // Total of 12.5 becomes "12.50", so searching "12.5" or "2.50" finds it.
            var amount = receipt.Total.ToString("0.00", CultureInfo.CurrentCulture);
            if (!(Contains(receipt.Vendor, search) ||
                  Contains(receipt.Category, search) ||
                  Contains(receipt.Notes, search) ||
                  Contains(receipt.RawText, search) ||
                  amount.Contains(search, StringComparison.Ordinal)))
                return false;
        }

        return true;
    }

    private static bool Contains(string haystack, string needle) =>
        haystack.Contains(needle, StringComparison.CurrentCultureIgnoreCase);

    private void RefreshFilter()
    {
        View.Refresh();
        UpdateSummary();
    }

    private void ClearFilters()
    {
        // Each setter refreshes the view on its own, so clearing all four filters can refresh up
        // to four times.
        SearchText = "";
        CategoryFilter = AllCategories;
        FromDate = null;
        ToDate = null;
    }

    private void UpdateSummary()
    {
        var rows = View.Cast<Receipt>().ToList();
        // The total covers the filtered rows only. For example, three visible receipts totalling
        // 42.5 give "3 receipts · $42.50" in a US culture.
        var total = rows.Sum(r => r.Total).ToString("C", CultureInfo.CurrentCulture);
        Summary = rows.Count == 1 ? $"1 receipt · {total}" : $"{rows.Count} receipts · {total}";
    }

    private void EnsureCategory(string category)
    {
        // Case-insensitive, so "fuel" is not added when "Fuel" exists. Both lists are updated
        // together, and FilterCategories differs only by its leading sentinel.
        if (CategoryChoices.Contains(category, StringComparer.OrdinalIgnoreCase)) return;
        CategoryChoices.Add(category);
        FilterCategories.Add(category);
    }

    private void Persist()
    {
        try
        {
            // On failure the in-memory list is kept and the error is only shown, so later saves
            // can still write it.
            _store.Save(Receipts);
        }
        catch (Exception exception)
        {
            ShowMessage?.Invoke($"Couldn't save your data: {exception.Message}");
        }
    }
}
