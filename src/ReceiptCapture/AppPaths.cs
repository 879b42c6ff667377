/*
 * Where the program keeps its data: one folder under the user's local application data, holding
 * the sealed receipt list and copies, meetings, workflows and their state, the speech model
 * folder, downloaded updates, settings, the log and the vault key.
 */
using System.IO;

namespace ReceiptCapture;

/// <summary>The program's folders and files.</summary>
public static class AppPaths
{
    /// <summary>The program's own folder under the user's local application data.</summary>
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReceiptCapture");

    /// <summary>The receipt list, sealed by the vault.</summary>
    public static string DataFile => Path.Combine(DataDir, "receipts.json");

    /// <summary>Sealed copies of the receipt files that were added.</summary>
    public static string ReceiptsDir => Path.Combine(DataDir, "Receipts");

    /// <summary>One folder per meeting.</summary>
    public static string MeetingsDir => Path.Combine(DataDir, "Meetings");

    /// <summary>The second place the speech model is looked for, after the program's own folder.</summary>
    public static string ModelsDir => Path.Combine(DataDir, "models");

    /// <summary>Decrypted copies made for opening or playing; emptied at every start.</summary>
    public static string TempDir => Path.Combine(DataDir, "Temp");

    /// <summary>Downloaded installers.</summary>
    public static string UpdatesDir => Path.Combine(DataDir, "Updates");

    public static string UpdateSettingsFile => Path.Combine(DataDir, "updates.json");

    /// <summary>The program's own settings, such as the theme.</summary>
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");

    public static string LogFile => Path.Combine(DataDir, "log.txt");

    /// <summary>The workflows, sealed by the vault.</summary>
    public static string WorkflowsFile => Path.Combine(DataDir, "workflows.json.aegis");

    /// <summary>Which files each workflow has already handled.</summary>
    public static string WorkflowStateFile => Path.Combine(DataDir, "workflow-state.json");

    /// <summary>The vault key, protected by Windows for this user.</summary>
    public static string KeyFile => Path.Combine(DataDir, "vault.key");
}
