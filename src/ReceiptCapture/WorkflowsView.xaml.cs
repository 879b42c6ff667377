/*
 * Hosts the Workflows page: builds its view model over the program's one workflow engine and gives
 * it the app's dialogs and the Win32 folder picker.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ReceiptCapture.ViewModels;
using ReceiptCapture.Workflows;

namespace ReceiptCapture;

/// <summary>The Workflows page. All logic is in <see cref="WorkflowsViewModel"/>.</summary>
public partial class WorkflowsView : UserControl
{
    public WorkflowsView()
    {
        InitializeComponent();

        DataContext = new WorkflowsViewModel(WorkflowEngine.Instance)
        {
            ShowMessage = text => Dialogs.Info(this, text),
            Confirm = text => Dialogs.Confirm(this, text),
            PickFolder = title =>
            {
                var dialog = new OpenFolderDialog { Title = title };
                return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FolderName : null;
            }
        };
    }
}
