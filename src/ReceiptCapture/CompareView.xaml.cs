/*
 * Hosts the Compare page: builds its view model over the Windows redaction service (which reads
 * PDF pages), gives it the app's dialogs and the Win32 file pickers, and sends dropped files to
 * AddPaths.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ReceiptCapture.Services;
using ReceiptCapture.ViewModels;

namespace ReceiptCapture;

/// <summary>The Compare page. All logic is in <see cref="CompareViewModel"/>.</summary>
public partial class CompareView : UserControl
{
    private readonly CompareViewModel _vm;

    public CompareView()
    {
        InitializeComponent();

        _vm = new CompareViewModel(new WindowsRedactionService())
        {
            ShowMessage = text => Dialogs.Info(this, text),
            AskPassword = (fileName, wasWrong) => Dialogs.AskPassword(this, fileName, wasWrong),
            PickFile = () =>
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Choose a document",
                    Filter = "Documents|*.pdf;*.docx;*.txt|All files|*.*"
                };
                return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null;
            },
            PickSavePath = suggestedName =>
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Save the comparison",
                    Filter = "Web page (*.html)|*.html",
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
            _vm.AddPaths(paths);
    }
}
