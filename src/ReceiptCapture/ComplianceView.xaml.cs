/*
 * Hosts the Compliance page: builds its view model over the Windows redaction service, gives it
 * the app's dialogs and the Win32 file and folder pickers, and sends dropped files and folders to
 * AddFiles.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ReceiptCapture.Services;
using ReceiptCapture.ViewModels;

namespace ReceiptCapture;

/// <summary>The Compliance page. All logic is in <see cref="ComplianceViewModel"/>.</summary>
public partial class ComplianceView : UserControl
{
    private readonly ComplianceViewModel _vm;

    public ComplianceView()
    {
        InitializeComponent();

        _vm = new ComplianceViewModel(new WindowsRedactionService())
        {
            ShowMessage = text => Dialogs.Info(this, text),
            Confirm = text => Dialogs.Confirm(this, text),
            AskPassword = (fileName, wasWrong) => Dialogs.AskPassword(this, fileName, wasWrong),
            PickFiles = () =>
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Choose documents to check",
                    Multiselect = true,
                    Filter = "Documents|*.pdf;*.docx;*.doc;*.rtf;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*"
                };
                return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileNames : null;
            },
            PickFolder = title =>
            {
                var dialog = new OpenFolderDialog { Title = title };
                return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FolderName : null;
            },
            PickSavePath = suggestedName =>
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Save the report",
                    Filter = "Web page (*.html)|*.html|Spreadsheet (*.csv)|*.csv",
                    FileName = suggestedName
                };
                return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null;
            }
        };
        DataContext = _vm;
    }

    private void View_PreviewDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private void View_PreviewDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Handled = true;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            _vm.AddFiles(paths);
    }
}
