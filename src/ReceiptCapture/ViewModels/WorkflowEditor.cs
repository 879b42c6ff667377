/*
 * Exposes one Workflow's settings for binding: every value is read straight from the model and
 * written through Set. Set compares the old and new values, assigns, raises PropertyChanged for
 * the property and any dependent display properties, then calls the changed callback so the owner
 * can persist the model. WatchEnabled bypasses Set because turning it on must first pass the
 * validate callback, whose message goes to the tell callback. Turning watching off is never
 * validated.
 */
using System.Windows;
using ReceiptCapture.Core;

namespace ReceiptCapture.ViewModels;

/// <summary>
/// Binding target for one workflow's settings.
///
/// This wrapper raises PropertyChanged itself and reports every real change through the
/// supplied callback so it can be persisted.
///
/// "Has it changed" is decided once, in Set: if it really changed, assign, raise and
/// report the change.
/// </summary>
public sealed class WorkflowEditor : ObservableObject
{
    /// <summary>
    /// Called once for each real change, after the model has been updated, and never for a value
    /// equal to the current one.
    /// </summary>
    private readonly Action _changed;
    private readonly Func<ReceiptCapture.Workflows.Workflow, string?> _validateWatch;
    private readonly Action<string> _tell;

    public WorkflowEditor(
        ReceiptCapture.Workflows.Workflow model,
        Action changed,
        Func<ReceiptCapture.Workflows.Workflow, string?> validateWatch,
        Action<string> tell)
    {
        Model         = model;
        _changed      = changed;
        _validateWatch = validateWatch;
        _tell         = tell;
    }

    public ReceiptCapture.Workflows.Workflow Model { get; }

    // ---- core write pipeline ------------------------------------------------

    private void Set<T>(T current, T value, Action<T> assign, params string[] names)
    {
        // Uses the default comparison, so strings compare by exact characters. Renaming "Intake"
        // to "intake" is a change; setting the same text again raises nothing.
        if (EqualityComparer<T>.Default.Equals(current, value)) return;
        assign(value);
        foreach (var n in names) OnPropertyChanged(n);
        _changed();
    }

    // ---- editable fields ----------------------------------------------------

    public string Name
    {
        get => Model.Name;
        // A blank or null name keeps the current one, which Set then treats as unchanged. Other
        // names are trimmed, so " Intake " is stored as "Intake".
        set => Set(Model.Name, string.IsNullOrWhiteSpace(value) ? Model.Name : value.Trim(), v => Model.Name = v, nameof(Name));
    }

    public string WatchFolder
    {
        get => Model.WatchFolder;
        // Null is stored as an empty string, which WatchFolderText shows as "No folder chosen
        // yet". StateText is raised here as well.
        set => Set(Model.WatchFolder, value ?? "", v => Model.WatchFolder = v,
            nameof(WatchFolder), nameof(WatchFolderText), nameof(StateText));
    }

    public string WatchFolderText =>
        string.IsNullOrWhiteSpace(Model.WatchFolder) ? "No folder chosen yet" : Model.WatchFolder;

    public string OutputFolder
    {
        get => Model.OutputFolder;
        set => Set(Model.OutputFolder, value ?? "", v => Model.OutputFolder = v,
            nameof(OutputFolder), nameof(OutputFolderText));
    }

    public string OutputFolderText =>
        string.IsNullOrWhiteSpace(Model.OutputFolder) ? "No folder chosen yet" : Model.OutputFolder;

    public bool IncludeSubfolders
    {
        get => Model.IncludeSubfolders;
        set => Set(Model.IncludeSubfolders, value, v => Model.IncludeSubfolders = v, nameof(IncludeSubfolders));
    }

    public bool WatchEnabled
    {
        get => Model.WatchEnabled;
        set
        {
            // Writing the current value does nothing and reports nothing.
            if (value == Model.WatchEnabled) return;
            if (value)
            {
                // Validate before committing: report the failure and bounce the toggle back.
                var problem = _validateWatch(Model);
                if (problem is not null)
                {
                    _tell(problem);
                    // The control has already shown the new state. Raising WatchEnabled later
                    // through the dispatcher, after the current update finishes, makes the control
                    // read back the unchanged value, and nothing is persisted.
                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(() => OnPropertyChanged(nameof(WatchEnabled))));
                    return;
                }
            }
            Model.WatchEnabled = value;
            OnPropertyChanged(nameof(WatchEnabled));
            OnPropertyChanged(nameof(StateText));
            _changed();
        }
    }

    public string StateText => Model.WatchEnabled ? "Watching" : "Off";

    public IReadOnlyList<ReceiptCapture.Core.Compliance.ComplianceProfile> Profiles =>
        ReceiptCapture.Core.Compliance.ComplianceProfiles.All;

    /// <summary>
    /// Backed by Model.ProfileName; an unknown name falls back to the HIPAA profile.
    /// </summary>
    public ReceiptCapture.Core.Compliance.ComplianceProfile SelectedProfile
    {
        // Matches by exact name. A model naming no listed profile shows Hipaa, but
        // Model.ProfileName keeps the unknown name until another profile is picked.
        get => ReceiptCapture.Core.Compliance.ComplianceProfiles.All
                   .FirstOrDefault(p => p.Name == Model.ProfileName)
               ?? ReceiptCapture.Core.Compliance.ComplianceProfiles.Hipaa;
        set
        {
            // A null selection is ignored and the stored profile stays as it was.
            if (value is null) return;
            // Only the name is stored, so picking a profile that has the current name does
            // nothing.
            Set(Model.ProfileName, value.Name, v => Model.ProfileName = v, nameof(SelectedProfile));
        }
    }

    public string CustomTerms
    {
        get => Model.CustomTerms;
        set => Set(Model.CustomTerms, value ?? "", v => Model.CustomTerms = v, nameof(CustomTerms));
    }

    public bool CheckHiddenContent
    {
        get => Model.CheckHiddenContent;
        set => Set(Model.CheckHiddenContent, value, v => Model.CheckHiddenContent = v, nameof(CheckHiddenContent));
    }

    public bool MakeCleanCopies
    {
        get => Model.MakeCleanCopies;
        set => Set(Model.MakeCleanCopies, value, v => Model.MakeCleanCopies = v, nameof(MakeCleanCopies));
    }

    public bool SaveReports
    {
        get => Model.SaveReports;
        set => Set(Model.SaveReports, value, v => Model.SaveReports = v, nameof(SaveReports));
    }

    // -- what the operator can turn off when cleaning --

    public bool CleanProperties
    {
        get => Model.CleanProperties;
        set => Set(Model.CleanProperties, value, v => Model.CleanProperties = v, nameof(CleanProperties));
    }

    public bool CleanComments
    {
        get => Model.CleanComments;
        set => Set(Model.CleanComments, value, v => Model.CleanComments = v, nameof(CleanComments));
    }

    public bool CleanTrackedChanges
    {
        get => Model.CleanTrackedChanges;
        set => Set(Model.CleanTrackedChanges, value, v => Model.CleanTrackedChanges = v, nameof(CleanTrackedChanges));
    }

    public bool CleanHiddenText
    {
        get => Model.CleanHiddenText;
        set => Set(Model.CleanHiddenText, value, v => Model.CleanHiddenText = v, nameof(CleanHiddenText));
    }

    public bool CleanAttachments
    {
        get => Model.CleanAttachments;
        set => Set(Model.CleanAttachments, value, v => Model.CleanAttachments = v, nameof(CleanAttachments));
    }

    public bool CleanPreviews
    {
        get => Model.CleanPreviews;
        set => Set(Model.CleanPreviews, value, v => Model.CleanPreviews = v, nameof(CleanPreviews));
    }

    public bool CleanPictures
    {
        get => Model.CleanPictures;
        set => Set(Model.CleanPictures, value, v => Model.CleanPictures = v, nameof(CleanPictures));
    }

    public bool KeepPdfSearchable
    {
        get => Model.KeepPdfSearchable;
        set => Set(Model.KeepPdfSearchable, value, v => Model.KeepPdfSearchable = v, nameof(KeepPdfSearchable));
    }

    /// <summary>
    /// Raises WatchEnabled and StateText. This serves callers that change Model.WatchEnabled
    /// directly, since the WatchEnabled setter is otherwise the only source of those notifications.
    /// </summary>
    public void RefreshState()
    {
        OnPropertyChanged(nameof(WatchEnabled));
        OnPropertyChanged(nameof(StateText));
    }
}
