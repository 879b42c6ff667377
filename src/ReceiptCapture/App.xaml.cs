/*
 * Starts the program: applies the saved theme before any window exists, empties the temp folder
 * where decrypted copies are left, starts the workflow engine (which loads the workflows the
 * Workflows page reads) and only then opens the main window. The engine is disposed on exit.
 */
using System.IO;
using System.Windows;
using ReceiptCapture.Workflows;

namespace ReceiptCapture;

/// <summary>The application object.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppTheme.Apply();
        EmptyTempFolder();
        WorkflowEngine.Instance.Start();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        WorkflowEngine.Instance.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Decrypted copies opened for viewing or playing last session are removed; one still held
    /// open by another program stays until a later start.
    /// </summary>
    private static void EmptyTempFolder()
    {
        if (!Directory.Exists(AppPaths.TempDir)) return;
        foreach (var entry in Directory.EnumerateFileSystemEntries(AppPaths.TempDir))
        {
            try
            {
                if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                else File.Delete(entry);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
