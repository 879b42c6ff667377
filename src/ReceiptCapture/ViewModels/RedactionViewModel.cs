/*
 * Lets the user open a PDF, Word document or picture, find sensitive details in it, review them
 * and add boxes, then save a blacked-out image-only PDF and check that copy by reading it back.
 * OpenAsync scans the file through the injected service into a list of pages, and
 * RebuildAutoRegions turns each page's words into regions in the shared Regions collection.
 * CurrentRegions, the page properties and the zoom values are refreshed from the current page
 * index whenever the page or document changes. ApplyAsync burns the approved regions into each
 * page, writes the PDF, re-reads it to look for leaks, and can save an HTML log. The View supplies
 * file pickers, password prompts, messages and clipboard access through delegate properties; if
 * one is left null, the step that needs it is skipped or treated as cancelled.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using ReceiptCapture.Core;
using ReceiptCapture.Core.Pdf;
using ReceiptCapture.Core.Redaction;
using ReceiptCapture.Core.Storage;
using ReceiptCapture.Services;

namespace ReceiptCapture.ViewModels;

/// <summary>Drives the Redact tab: open a PDF or image, review what was found, draw more boxes.</summary>
public sealed class RedactionViewModel : ObservableObject
{
    /// <summary>Hard cap so a single upload can't park a huge document in memory.</summary>
    private const int MaxPages = 150;

    /// <summary>
    /// Does the scanning, burning and read-back work; this class only decides what to pass to it
    /// and in what order.
    /// </summary>
    private readonly IRedactionService _service;
    private string? _filePath;
    /// <summary>
    /// Holds the scanned pages of the open document; an empty list is what HasDocument and every
    /// guard treat as "no document".
    /// </summary>
    private List<ScannedPage> _pages = new();
    /// <summary>
    /// Zero-based index into _pages. GoToPage keeps it in range, and OpenAsync resets it to 0 for
    /// each new document.
    /// </summary>
    private int _currentPage;
    private bool _isBusy;
    /// <summary>
    /// Starting text for the status bar. Later, progress reports and the open and save steps
    /// overwrite it.
    /// </summary>
    private string _status = "Open a PDF, Word document or picture to find sensitive information in it. Your original is never changed.";
    private string _summary = "";
    private RedactionRegion? _selectedRegion;
    private bool _makeSearchable = true;
    private bool _saveLog = true;
    /// <summary>
    /// Set when the file only opened after a password was given. Used later to warn that the saved
    /// copy has no password.
    /// </summary>
    private bool _sourceWasProtected;

    // Categories to detect and a list of your own terms, one per line (names, member IDs …).
    private bool _findSsn = true, _findPhone = true, _findEmail = true, _findCards = true, _findDob = true, _findAddress = true, _findEin = true,
                  _findBank = true, _findRouting = true, _findLicense = true, _findPassport = true, _findMrn = true, _findHealthPlan = true, _findRx = true;
    /// <summary>
    /// Raw text from the terms box. BuildOptions splits it into lines each time detection runs.
    /// </summary>
    private string _customTermsText = "";

    // Zoom: the preview is drawn in real pixels at Zoom, unless the fit-to-window toggle is on.
    private const double MinZoom = 0.2;
    private const double MaxZoom = 4.0;
    /// <summary>
    /// While true, CurrentZoom uses _fitZoom, which RecomputeFit derives from the viewport. Any
    /// manual zoom command sets this to false.
    /// </summary>
    private bool _fitToWindow = true;
    private double _manualZoom = 1.0;
    /// <summary>
    /// The viewport size stays at 0 until the View calls SetViewport. Until then RecomputeFit
    /// leaves _fitZoom at its last value.
    /// </summary>
    private double _viewportWidth, _viewportHeight, _fitZoom = 1.0;

    /// <summary>Every region, detected or drawn, across all pages.</summary>
    public ObservableCollection<RedactionRegion> Regions { get; } = new();

    /// <summary>The regions that belong to the page being shown.</summary>
    public ObservableCollection<RedactionRegion> CurrentRegions { get; } = new();

    /// <summary>
    /// Each command's second lambda is its can-execute rule. For example, Apply needs a loaded
    /// document and no running job, and Prev/Next are disabled at the first and last page.
    /// </summary>
    public RedactionViewModel(IRedactionService service)
    {
        _service = service;

        // The async lambda is fire-and-forget from the command's point of view. OpenAsync and
        // ApplyAsync catch their own errors and use IsBusy to stop a second run from starting.
        OpenCommand = new RelayCommand(async () => await OpenFromDialogAsync(), () => !IsBusy);
        PrevPageCommand = new RelayCommand(() => GoToPage(_currentPage - 1), () => HasDocument && _currentPage > 0);
        NextPageCommand = new RelayCommand(() => GoToPage(_currentPage + 1), () => HasDocument && _currentPage < _pages.Count - 1);
        ApproveAllCommand = new RelayCommand(() => SetAllApproved(true), () => Regions.Count > 0);
        ApproveNoneCommand = new RelayCommand(() => SetAllApproved(false), () => Regions.Count > 0);
        CopyPageTextCommand = new RelayCommand(CopyPageText, () => HasDocument);
        ApplyCommand = new RelayCommand(async () => await ApplyAsync(), () => HasDocument && !IsBusy);
        ZoomInCommand = new RelayCommand(() => ZoomBy(1.25), () => HasDocument);
        // Dividing by the same 1.25 factor lets zoom in followed by zoom out return to the same
        // value unless a clamp got in the way.
        ZoomOutCommand = new RelayCommand(() => ZoomBy(1 / 1.25), () => HasDocument);
        Zoom100Command = new RelayCommand(() => SetManualZoom(1.0), () => HasDocument);
        ZoomFitCommand = new RelayCommand(FitToWindow, () => HasDocument);
    }

    /// <summary>Asks the View to show a message (success or the actual error).</summary>
    public Action<string>? ShowMessage { get; set; }

    /// <summary>Puts some text on the clipboard. The VM has no Clipboard of its own.</summary>
    public Action<string>? CopyText { get; set; }

    /// <summary>Asks the View which file to open. Returns null if the user cancelled.</summary>
    public Func<string?>? PickFile { get; set; }

    /// <summary>Asks the View where to save the redacted file. Returns null if cancelled.</summary>
    public Func<string, string?>? PickSavePath { get; set; }

    /// <summary>
    /// Asks the View for the PDF's password. The argument is the file's name for the prompt;
    /// the flag is true when the last attempt was wrong. Return null if the user cancels.
    /// </summary>
    public Func<string, bool, string?>? AskPassword { get; set; }

    /// <summary>
    /// True only after a scan succeeded with at least one page. NoDocument is its inverse, for
    /// bindings that show the empty-state hint.
    /// </summary>
    public bool HasDocument => _pages.Count > 0;
    public bool NoDocument => !HasDocument;

    /// <summary>The page being shown, as PNG bytes. Changing page replaces this.</summary>
    public byte[]? CurrentPagePng => HasDocument ? _pages[_currentPage].Png : null;
    /// <summary>Width of the current page in pixels, for laying out the boxes.</summary>
    public double PageWidth => HasDocument ? _pages[_currentPage].PixelWidth : 1;
    /// <summary>
    /// These fall back to 1 rather than 0 when no page is loaded, so layout code that divides by
    /// them gets no zero.
    /// </summary>
    public double PageHeight => HasDocument ? _pages[_currentPage].PixelHeight : 1;

    public string PageLabel => HasDocument ? $"Page {_currentPage + 1} of {_pages.Count}" : "";

    /// <summary>
    /// Also writes the words that were not covered as an invisible layer, so the saved PDF is
    /// searchable and copyable. It never restores the redacted words themselves.
    /// </summary>
    public bool MakeSearchable
    {
        get => _makeSearchable;
        set => SetProperty(ref _makeSearchable, value);
    }

    /// <summary>Saves a redaction log beside the copy, listing what was covered and why.</summary>
    public bool SaveLog
    {
        get => _saveLog;
        set => SetProperty(ref _saveLog, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string Summary
    {
        get => _summary;
        private set => SetProperty(ref _summary, value);
    }

    /// <summary>Selecting a row jumps to that page, so you can see what you're about to redact.</summary>
    public RedactionRegion? SelectedRegion
    {
        get => _selectedRegion;
        set
        {
            // SetProperty returns false when the same region is selected again, so reselecting
            // causes no page change.
            if (!SetProperty(ref _selectedRegion, value)) return;
            // The SelectedRegion setter moves the view only when the region is on another page.
            // GoToPage then refreshes CurrentRegions so the chosen box becomes visible.
            if (value is not null && value.Page != _currentPage) GoToPage(value.Page);
        }
    }

    /// <summary>
    /// Every category toggle re-runs detection over all pages. Auto-detected regions are rebuilt
    /// from scratch, so their earlier Approved ticks are lost, while hand-drawn boxes stay.
    /// </summary>
    public bool FindSsn { get => _findSsn; set { if (SetProperty(ref _findSsn, value)) RebuildAutoRegions(); } }
    public bool FindPhone { get => _findPhone; set { if (SetProperty(ref _findPhone, value)) RebuildAutoRegions(); } }
    public bool FindEmail { get => _findEmail; set { if (SetProperty(ref _findEmail, value)) RebuildAutoRegions(); } }
    public bool FindCards { get => _findCards; set { if (SetProperty(ref _findCards, value)) RebuildAutoRegions(); } }
    public bool FindDob { get => _findDob; set { if (SetProperty(ref _findDob, value)) RebuildAutoRegions(); } }
    public bool FindAddress { get => _findAddress; set { if (SetProperty(ref _findAddress, value)) RebuildAutoRegions(); } }
    public bool FindEin { get => _findEin; set { if (SetProperty(ref _findEin, value)) RebuildAutoRegions(); } }
    public bool FindBank { get => _findBank; set { if (SetProperty(ref _findBank, value)) RebuildAutoRegions(); } }
    public bool FindRouting { get => _findRouting; set { if (SetProperty(ref _findRouting, value)) RebuildAutoRegions(); } }
    public bool FindLicense { get => _findLicense; set { if (SetProperty(ref _findLicense, value)) RebuildAutoRegions(); } }
    public bool FindPassport { get => _findPassport; set { if (SetProperty(ref _findPassport, value)) RebuildAutoRegions(); } }
    public bool FindMrn { get => _findMrn; set { if (SetProperty(ref _findMrn, value)) RebuildAutoRegions(); } }
    public bool FindHealthPlan { get => _findHealthPlan; set { if (SetProperty(ref _findHealthPlan, value)) RebuildAutoRegions(); } }
    public bool FindRx { get => _findRx; set { if (SetProperty(ref _findRx, value)) RebuildAutoRegions(); } }

    /// <summary>Your own terms, one per line — names, IDs, nicknames.</summary>
    public string CustomTermsText
    {
        get => _customTermsText;
        // A null from the binding is stored as an empty string, so BuildOptions can always call
        // Split on it.
        set { if (SetProperty(ref _customTermsText, value ?? "")) RebuildAutoRegions(); }
    }

    public ICommand OpenCommand { get; }
    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand CopyPageTextCommand { get; }
    public ICommand ApproveAllCommand { get; }
    public ICommand ApproveNoneCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand Zoom100Command { get; }
    public ICommand ZoomFitCommand { get; }

    private async Task OpenFromDialogAsync()
    {
        // A null PickFile delegate or a cancelled dialog gives a null or empty path, and nothing
        // is opened.
        var path = PickFile?.Invoke();
        if (!string.IsNullOrEmpty(path)) await OpenAsync(path);
    }

    /// <summary>Opens a PDF or image and finds the sensitive information in it.</summary>
    public async Task OpenAsync(string path)
    {
        // A second open request while a scan or save is running is ignored and gives no message.
        if (IsBusy) return;

        // Unsupported types are rejected before IsBusy is set, so the state and the current
        // document stay as they were.
        if (InputFile.Classify(path) == InputKind.Unsupported)
        {
            ShowMessage?.Invoke("Choose a PDF, a Word document (.docx, .doc, .rtf) or an image (.png, .jpg, .tif, …).");
            return;
        }

        IsBusy = true;
        Status = "Reading the document…";

        try
        {
            // Progress<T> reports on the context where it was built, here the UI thread, so the
            // service can update Status from background work.
            var progress = new Progress<string>(text => Status = text);
            string? password = null;

            // A protected PDF needs its password: keep asking until it opens or the user cancels.
            List<ScannedPage> pages;
            // Each pass retries the scan with the newest password.
            // PdfPasswordException.WrongPassword tells the prompt whether the last try failed. If
            // AskPassword is null, the first protected file counts as cancelled.
            while (true)
            {
                try
                {
                    // MaxPages goes to the scan as its page limit. Any error other than a password
                    // error skips the loop and lands in the outer catch.
                    pages = await _service.ScanAsync(path, progress, MaxPages, password);
                    break;
                }
                catch (PdfPasswordException wrong)
                {
                    var next = AskPassword?.Invoke(System.IO.Path.GetFileName(path), wrong.WrongPassword);
                    if (next is null)
                    {
                        Status = "Cancelled. That file needs its password to be opened.";
                        return;
                    }
                    password = next;
                    Status = "Trying that password…";
                }
            }

            // The new document's state is committed only after a successful scan. A cancelled or
            // failed open keeps the previous document.
            _pages = pages;
            _filePath = path;
            // Only a file that needed a password ends up with a non-null password. An unprotected
            // file opens on the first pass with null.
            _sourceWasProtected = password is not null;
            _currentPage = 0;
            // Every newly opened document starts in fit-to-window, whatever zoom the previous
            // document was left at.
            _fitToWindow = true;

            // RebuildAutoRegions removes only auto-detected regions, so hand-drawn boxes from the
            // previous file are cleared here. Unsubscribing first stops old regions from calling
            // UpdateSummary later.
            foreach (var old in Regions) old.PropertyChanged -= OnRegionChanged;
            Regions.Clear();
            // Setting the field directly, not the property, avoids the setter's page jump. The
            // separate notification still clears the selection in the View.
            _selectedRegion = null;
            OnPropertyChanged(nameof(SelectedRegion));

            // Detection runs before RefreshPage, so the first page shows its regions as soon as it
            // is drawn.
            RebuildAutoRegions();

            OnPropertyChanged(nameof(HasDocument));
            OnPropertyChanged(nameof(NoDocument));
            RefreshPage();

            // The hint is added only when detection reported one of the two barcode kinds on some
            // page.
            var credentialHint = Regions.Any(r => r.Kind is SensitiveKind.BarcodeIdCard or SensitiveKind.BarcodeMeta)
                ? " This looks like an ID: its barcode repeats the printed details, so drag a box over the barcode too."
                : "";

            Status = Regions.Count == 0
                ? $"{Path.GetFileName(path)}: nothing sensitive was detected. Drag on a page to box anything yourself."
                : $"{Path.GetFileName(path)}: found {Regions.Count} item(s). Review them, then save the redacted copy.{credentialHint}";
        }
        catch (Exception ex)
        {
            Status = "Couldn't open that file.";
            ShowMessage?.Invoke(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Builds detection settings from the toggles. The terms text is split on newlines, with
    /// trimming and empty lines removed. For example, "alpha\r\n\r\n beta " gives "alpha" and
    /// "beta", because TrimEntries also strips the carriage returns.
    /// </summary>
    private FindOptions BuildOptions() => new()
    {
        Ssn = FindSsn,
        Phone = FindPhone,
        Email = FindEmail,
        CreditCard = FindCards,
        DateOfBirth = FindDob,
        Address = FindAddress,
        Ein = FindEin,
        BankAccount = FindBank,
        RoutingNumber = FindRouting,
        DriversLicense = FindLicense,
        Passport = FindPassport,
        Mrn = FindMrn,
        HealthPlanId = FindHealthPlan,
        RxNumber = FindRx,
        CustomTerms = CustomTermsText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
    };

    private void CopyPageText()
    {
        if (_pages.Count == 0) return;
        // Copies the text as the scan read it, including words that are boxed for redaction. This
        // is why the status message warns where to paste it.
        var text = PageTextBuilder.Build(_pages[_currentPage].Words).Text;
        CopyText?.Invoke(text);
        Status = $"Copied the text read on page {_currentPage + 1}. It may contain the sensitive details from the page, so paste it somewhere you trust.";
    }

    private void RebuildAutoRegions()
    {
        // Before a document is loaded, changing a toggle only stores the value. Detection runs
        // later, when OpenAsync calls this method.
        if (_pages.Count == 0) return;
        var options = BuildOptions();

        // ToList takes a snapshot, so the collection can be changed while removing. Manual regions
        // are skipped and survive the rebuild.
        foreach (var old in Regions.Where(r => !r.IsManual).ToList())
        {
            old.PropertyChanged -= OnRegionChanged;
            Regions.Remove(old);
        }

        for (var page = 0; page < _pages.Count; page++)
        {
            // Regions are collected for every page, not only the one shown, so Regions and the
            // summary always cover the whole document.
            foreach (var region in RedactionMapper.FindRegions(page, _pages[page].Words, options, 3))
            {
                region.PropertyChanged += OnRegionChanged;
                Regions.Add(region);
            }
        }

        RefreshCurrentRegions();
        UpdateSummary();
    }

    /// <summary>Adds a box the detector missed (handwriting, a stamp …).</summary>
    public void AddManualRegion(double x, double y, double width, double height)
    {
        if (!HasDocument) return;
        var page = _pages[_currentPage];
        // Each edge is clamped to the page separately, then the size is re-derived. For example, x
        // = -10 with width 30 on a page gives left 0, right 20 and width 20, keeping only the part
        // that is on the page.
        var clampedX = Math.Clamp(x, 0, page.PixelWidth);
        var clampedY = Math.Clamp(y, 0, page.PixelHeight);
        var clampedRight = Math.Clamp(x + width, 0, page.PixelWidth);
        var clampedBottom = Math.Clamp(y + height, 0, page.PixelHeight);
        var w = clampedRight - clampedX;
        var h = clampedBottom - clampedY;
        // Boxes thinner than 4 pixels after clamping are dropped, such as a stray click or a drag
        // that ends off the page.
        if (w < 4 || h < 4) return;

        // A manual region has no kind and an empty matched text. Verification checks only
        // auto-detected text, so these boxes are listed as needing a visual check.
        var region = new RedactionRegion(_currentPage, null, "", clampedX, clampedY, w, h);
        region.PropertyChanged += OnRegionChanged;
        Regions.Add(region);
        RefreshCurrentRegions();
        UpdateSummary();
    }

    /// <summary>Removes one of your own drawn boxes. Auto-detected ones aren't removable, use Approved.</summary>
    public void RemoveRegion(RedactionRegion region)
    {
        // Auto-detected regions are left alone, because a rebuild would bring them back anyway;
        // un-approving them is the way to keep one.
        if (!region.IsManual) return;
        region.PropertyChanged -= OnRegionChanged;
        Regions.Remove(region);
        RefreshCurrentRegions();
        UpdateSummary();
    }

    private void SetAllApproved(bool approved)
    {
        // Each change to Approved fires OnRegionChanged, so the summary is recalculated once per
        // region.
        foreach (var region in Regions) region.Approved = approved;
    }

    private void OnRegionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only approval changes matter to the summary. Other property changes on a region are
        // ignored here.
        if (e.PropertyName == nameof(RedactionRegion.Approved)) UpdateSummary();
    }

    private void UpdateSummary()
    {
        var approved = Regions.Count(r => r.Approved);
        // Counts regions across all pages, both detected and drawn, not only the current page.
        Summary = Regions.Count == 0
            ? "Nothing to redact yet."
            : $"{approved} of {Regions.Count} item(s) will be blacked out.";
    }

    // ---- zoom ---------------------------------------------------------------

    /// <summary>How much the preview is scaled: the current zoom times the page's base scale.</summary>
    public double EffectiveScale => CurrentZoom * BaseScale;

    /// <summary>Shown in the toolbar, e.g. "100%".</summary>
    public string ZoomPercent => $"{Math.Round(CurrentZoom * 100)}%";

    /// <summary>
    /// Fit mode always shows _fitZoom, but _manualZoom keeps its value, so the zoom buttons start
    /// from what is on screen (see ZoomBy).
    /// </summary>
    private double CurrentZoom => _fitToWindow ? _fitZoom : _manualZoom;

    /// <summary>ScannedPage pixels to WPF units: points * (96/72) / width-in-pixels.</summary>
    private double BaseScale
    {
        get
        {
            if (!HasDocument) return 1;
            var page = _pages[_currentPage];
            // Points divided by 0.75 gives WPF units, then dividing by the pixel width gives units
            // per pixel. For example, 612 points over 2550 pixels gives 816 / 2550 = 0.32.
            return page.WidthPoints / 0.75 / page.PixelWidth;
        }
    }

    /// <summary>Called by the View when the preview area's size is known (and when it changes).</summary>
    public void SetViewport(double width, double height)
    {
        _viewportWidth = width;
        _viewportHeight = height;
        RecomputeFit();
    }

    private void RecomputeFit()
    {
        // Without a document or a measured viewport, _fitZoom keeps its previous value but the
        // zoom properties are still raised.
        if (HasDocument && _viewportWidth > 0 && _viewportHeight > 0)
        {
            var page = _pages[_currentPage];
            var wUnits = page.WidthPoints / 0.75;
            var hUnits = page.HeightPoints / 0.75;
            const double padding = 48;
            // The 48-unit padding leaves a margin, and the smaller ratio makes the whole page fit.
            // For example, a 900×700 viewport and a 612×792-point page (816×1056 units) give
            // min(852/816, 652/1056) ≈ 0.617, or 62%.
            _fitZoom = Math.Clamp(Math.Min((_viewportWidth - padding) / wUnits, (_viewportHeight - padding) / hUnits),
                                  MinZoom, MaxZoom);
        }
        NotifyZoom();
    }

    /// <summary>
    /// Starts from the zoom currently shown, so zooming in from fit mode at 62% goes to about 77%,
    /// not to the manual value stored earlier.
    /// </summary>
    private void ZoomBy(double factor) => SetManualZoom(CurrentZoom * factor);

    private void SetManualZoom(double zoom)
    {
        // The range 0.2 to 4.0 caps repeated zooming. For example, 3.5 × 1.25 = 4.375 is stored as
        // 4.0.
        _manualZoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        _fitToWindow = false;
        NotifyZoom();
    }

    private void FitToWindow()
    {
        _fitToWindow = true;
        RecomputeFit();
    }

    private void NotifyZoom()
    {
        OnPropertyChanged(nameof(EffectiveScale));
        OnPropertyChanged(nameof(ZoomPercent));
    }

    private void GoToPage(int index)
    {
        if (!HasDocument) return;
        // Out-of-range indexes are clamped rather than rejected, so a region's page number or a
        // Prev/Next click can never index past _pages.
        _currentPage = Math.Clamp(index, 0, _pages.Count - 1);
        RefreshPage();
    }

    private void RefreshPage()
    {
        // The fit is recalculated first, because pages can differ in size and the fit zoom depends
        // on the current page.
        RecomputeFit();
        RefreshCurrentRegions();
        OnPropertyChanged(nameof(CurrentPagePng));
        OnPropertyChanged(nameof(PageWidth));
        OnPropertyChanged(nameof(PageHeight));
        OnPropertyChanged(nameof(PageLabel));
    }

    private void RefreshCurrentRegions()
    {
        // Rebuilt from Regions each time, so the two collections cannot drift apart. Any method
        // that adds or removes regions calls this.
        CurrentRegions.Clear();
        foreach (var region in Regions.Where(r => r.Page == _currentPage)) CurrentRegions.Add(region);
    }

    /// <summary>
    /// Burns the approved boxes into every page, writes a new image-only PDF, then reads that file
    /// back to check nothing redacted is still in it.
    /// </summary>
    private async Task ApplyAsync()
    {
        // A guard like the one in the command's can-execute rule, so the method is also safe if
        // called while a job runs or before a file is open.
        if (IsBusy || _pages.Count == 0 || _filePath is null) return;

        var approved = Regions.Where(r => r.Approved).ToList();
        if (approved.Count == 0)
        {
            ShowMessage?.Invoke("Nothing is selected to redact yet. Tick items in the list or drag a box on the page.");
            return;
        }

        // The suggested name always ends in .pdf, because the output is always a PDF, even when
        // the input was an image or Word file.
        var suggestedName = Path.GetFileNameWithoutExtension(_filePath) + "_REDACTED.pdf";
        var outputPath = PickSavePath?.Invoke(suggestedName);
        // A cancelled or blank choice ends quietly. The check below compares full paths ignoring
        // case, so a relative or differently-cased path to the original file is still refused.
        if (string.IsNullOrWhiteSpace(outputPath)) return;

        // Never overwrite the original, that would destroy the unredacted copy.
        if (string.Equals(Path.GetFullPath(outputPath), Path.GetFullPath(_filePath), StringComparison.OrdinalIgnoreCase))
        {
            ShowMessage?.Invoke("Please save the redacted copy under a different name so your original is kept.");
            return;
        }

        IsBusy = true;
        try
        {
            var images = new List<PdfPageImage>();
            // What each page's hidden text layer says after redaction, as plain text.
            // Checked below with the same rule as the saved file's own text.
            var layerTexts = new List<string>();
            // Pages are processed in order on the UI thread, with a yield between them. Each page
            // gets its approved regions only, so unapproved finds stay visible in the copy.
            for (var i = 0; i < _pages.Count; i++)
            {
                Status = $"Blacking out page {i + 1} of {_pages.Count}…";
                await Task.Yield(); // let the UI repaint the status

                var page = _pages[i];
                var pageRegions = approved.Where(r => r.Page == i).ToList();

                // Every page is burned and re-encoded even when it has no regions, so the output
                // is image-only throughout.
                var jpeg = _service.BurnToJpeg(page, pageRegions);

                // The words NOT covered, each back over its own place on the image, so the file
                // can be searched and copied. The covered words are left out of this layer, and
                // the verification below checks that.
                var layer = MakeSearchable ? OcrTextLayer.Build(page, pageRegions) : null;
                // A page without a layer adds an empty string. This keeps layerTexts aligned with
                // page indexes for the leak loop below.
                layerTexts.Add(layer is null ? "" : OcrTextLayer.PlainText(layer));

                images.Add(new PdfPageImage(jpeg, page.PixelWidth, page.PixelHeight, page.WidthPoints, page.HeightPoints,
                    3, layer));
            }

            Status = "Saving…";
            // Only the file write runs on a worker thread. The using disposes the stream before
            // verification reads the file back.
            await Task.Run(() =>
            {
                using var stream = File.Create(outputPath);
                ImagePdfWriter.Write(stream, images);
            });

            // CHECK THE OUTPUT, not the input: reading the saved file back is what the log
            // reports, and it relies on no redaction logic at all.
            var verifyProgress = new Progress<string>(text => Status = "Verifying " + text);
            // This reads back the file that was just saved, not the scanned pages, so the check
            // reflects what was actually written.
            var redactedPages = await _service.ReadPageTextsAsync(outputPath, verifyProgress, null);

            // Only auto-detected items have text to look for. Manual boxes were created with empty
            // text and are counted separately below.
            var redactedTexts = approved.Where(r => !r.IsManual).Select(r => r.MatchedText).ToList();

            var leaks = new List<string>();
            // The picture's read-back text and the hidden layer are checked against the same list.
            // A leak in either one is reported with its one-based page number.
            for (var i = 0; i < redactedPages.Count; i++)
            {
                foreach (var leak in RedactionVerifier.FindLeaks(redactedPages[i], redactedTexts))
                    leaks.Add($"page {i + 1}: {leak}");
            }

            // The same check over the hidden text layer, which a copier or screen reader reads
            // instead of the picture.
            for (var i = 0; i < layerTexts.Count; i++)
            {
                foreach (var leak in RedactionVerifier.FindLeaks(layerTexts[i], redactedTexts))
                    leaks.Add($"page {i + 1} (hidden text): {leak}");
            }

            // Approved hand-drawn boxes can't be matched against text, so their count only shapes
            // the message.
            var manualNeedsReview = approved.Count(r => r.IsManual);

            var manualNote = manualNeedsReview > 0
                ? $"\n\nThe {manualNeedsReview} hand-drawn box(es) can't be checked automatically, so look over those pages yourself."
                : "";

            // Each note is appended to the one message, which is shown for both the clean and the
            // leaking outcome.
            if (_sourceWasProtected)
                manualNote += "\n\nThe original was password-protected, but this redacted copy is not. Protect it again before sending it if you need to.";

            if (MakeSearchable)
                manualNote += "\n\nThe copy is searchable: the text that was not covered can be searched and copied.";

            // The log records hashes of the original and the copy, so anyone holding them can
            // check which files it describes.
            if (SaveLog)
            {
                try
                {
                    // The non-null assertion holds because the guard at the top returned when
                    // _filePath was null.
                    var sourcePath = _filePath!;
                    var sourceHash = await Task.Run(() => FileHasher.Sha256(sourcePath));
                    var copyHash = await Task.Run(() => FileHasher.Sha256(outputPath));

                    // Regions.ToList() passes unapproved regions as well as approved ones. The
                    // leak figure given to the log is capped at the number of redacted items.
                    var log = RedactionLog.Create(
                        sourcePath, sourceHash, outputPath, copyHash,
                        DateTimeOffset.Now, AppInfo.Version, Environment.UserName,
                        _pages.Count, Regions.ToList(),
                        MakeSearchable,
                        _sourceWasProtected,
                        redactedTexts.Count,
                        Math.Min(leaks.Count, redactedTexts.Count));

                    var logPath = RedactionLog.LogPathFor(outputPath);
                    // The HTML is written as UTF-8 without a byte-order mark, next to the copy, at
                    // the path LogPathFor derives from the output path.
                    await File.WriteAllTextAsync(logPath, RedactionLogWriter.ToHtml(log), new System.Text.UTF8Encoding(false));
                    manualNote += $"\n\nA redaction log was saved next to the copy: {Path.GetFileName(logPath)}";
                }
                catch (Exception logError) when (logError is IOException or UnauthorizedAccessException)
                {
                    // A log that couldn't be written does not stop the redaction — the copy is done.
                    manualNote += $"\n\nThe redaction log could not be saved: {logError.Message}";
                }
            }

            // The copy is already on disk in both cases. A leak only changes the wording, from
            // "verified" to a warning not to share the file.
            if (leaks.Count == 0)
            {
                Status = $"Saved {Path.GetFileName(outputPath)}. Verified: no redacted text was found in it.";
                ShowMessage?.Invoke(
                    $"Saved {outputPath}\n\n" +
                    $"Verified: reading the saved file back found none of the {redactedTexts.Count} detected item(s) you redacted." +
                    manualNote);
            }
            else
            {
                Status = $"Saved, but {leaks.Count} item(s) still show in the output. Don't share it yet.";
                // Shows at most 10 leak lines and sums up the rest. For example, 13 leaks show 10
                // lines and then "…and 3 more".
                var detail = string.Join("\n", leaks.Take(10)) + (leaks.Count > 10 ? $"\n…and {leaks.Count - 10} more" : "");
                ShowMessage?.Invoke(
                    $"Saved {outputPath}\n\nWARNING: these items can still be read in the saved file, so don't share it yet:\n\n{detail}\n\n" +
                    $"Draw boxes over them (or tick them in the list) and save again." + manualNote);
            }
        }
        catch (Exception ex)
        {
            // Any failure while burning, writing or reading back lands here. A partly written
            // output file is not removed.
            Status = "That didn't work. See the message for details.";
            ShowMessage?.Invoke(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
