/*
 * One workflow as the person set it up: the folder it watches, where its reports and clean copies
 * go, the compliance profile and extra terms it checks for, and what a clean copy removes. It is
 * saved as JSON by WorkflowStore and edited through WorkflowEditor.
 */
using System.IO;
using ReceiptCapture.Core.Compliance;

namespace ReceiptCapture.Workflows;

/// <summary>A watched folder and what is done with each new file in it.</summary>
public sealed class Workflow
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";

    /// <summary>The folder whose new files are checked; "" until chosen.</summary>
    public string WatchFolder { get; set; } = "";

    /// <summary>Where reports, clean copies and the log go; "" until chosen.</summary>
    public string OutputFolder { get; set; } = "";

    public bool IncludeSubfolders { get; set; }
    public bool WatchEnabled { get; set; }

    /// <summary>The name of a <see cref="ComplianceProfile"/>.</summary>
    public string ProfileName { get; set; } = ComplianceProfiles.Hipaa.Name;

    /// <summary>Extra words or names to look for, one a line.</summary>
    public string CustomTerms { get; set; } = "";

    public bool CheckHiddenContent { get; set; } = true;
    public bool MakeCleanCopies { get; set; }
    public bool SaveReports { get; set; } = true;
    public bool CleanProperties { get; set; } = true;
    public bool CleanComments { get; set; } = true;
    public bool CleanTrackedChanges { get; set; } = true;
    public bool CleanHiddenText { get; set; } = true;
    public bool CleanAttachments { get; set; } = true;
    public bool CleanPreviews { get; set; } = true;
    public bool CleanPictures { get; set; } = true;
    public bool KeepPdfSearchable { get; set; } = true;

    /// <summary>The custom terms, trimmed, without blank lines.</summary>
    public string[] Terms() =>
        CustomTerms.Split('\n').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();

    /// <summary>Null when the workflow can run; otherwise what is wrong with its folders.</summary>
    public string? ProblemWithFolders()
    {
        if (string.IsNullOrWhiteSpace(WatchFolder)) return "Choose the folder this workflow watches.";
        if (!Directory.Exists(WatchFolder)) return $"The watched folder {WatchFolder} doesn't exist any more.";
        if (string.IsNullOrWhiteSpace(OutputFolder)) return "Choose the folder where this workflow saves its results.";
        var watch = Normalize(WatchFolder);
        var output = Normalize(OutputFolder);
        if (string.Equals(watch, output, StringComparison.OrdinalIgnoreCase))
            return "The results folder can't be the watched folder, or the workflow would check its own results.";
        if (watch.StartsWith(output + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return "The watched folder can't be inside the results folder.";
        return null;
    }

    /// <summary>A copy under a new name and Id, switched off so it doesn't start watching the same folder.</summary>
    public Workflow Copy(string newName)
    {
        var copy = (Workflow)MemberwiseClone();
        copy.Id = Guid.NewGuid().ToString();
        copy.Name = newName;
        copy.WatchEnabled = false;
        return copy;
    }

    /// <summary>The full path without trailing separators, for comparing folders.</summary>
    public static string Normalize(string folder) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
}
