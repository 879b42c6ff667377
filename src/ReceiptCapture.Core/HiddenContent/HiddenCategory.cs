namespace ReceiptCapture.Core.HiddenContent;

/// <summary>The kind of hidden, personal, or external trace a scan found: metadata, comments, tracked changes, files, scripts, and so on.</summary>
public enum HiddenCategory
{
    /// <summary>Author, company, and other identifying document properties.</summary>
    DocumentProperties,
    /// <summary>Reviewer comments left in the document.</summary>
    Comments,
    /// <summary>Edits recorded as tracked changes, including the author names attached to them.</summary>
    TrackedChanges,
    /// <summary>Text that exists in the file but is not visible on the page or slide.</summary>
    HiddenText,
    /// <summary>Embedded files carried inside the document.</summary>
    Attachments,
    /// <summary>Macros or scripts embedded in the file.</summary>
    Scripts,
    /// <summary>Paths, servers, user locations, or other location data recorded in the metadata.</summary>
    Location,
    /// <summary>A thumbnail image of the document's first page embedded in the file.</summary>
    PreviewImage,
    /// <summary>Previous saved copies of the document retained inside the file.</summary>
    SavedVersions,
    /// <summary>Anything that does not fit another category.</summary>
    Other,
}
