/*
 * Connects a DocumentsViewModel to the screen. The view model gets delegates for messages,
 * password prompts and file and folder pickers, so it can ask the user without touching WPF
 * itself, and it becomes the DataContext for bindings. Files dragged onto the control go to the
 * same view model through AddFilesAsync.
 */
using System;
using System.Windows;
using ReceiptCapture.ViewModels;

namespace ReceiptCapture
{
    public partial class DocumentsView
    {
        private readonly DocumentsViewModel _vm;

        public DocumentsView()
        {
            InitializeComponent();

            _vm = new DocumentsViewModel
            {
                ShowMessage = text => Dialogs.Info(this, text),
                AskPassword = (fileName, wasWrong) => Dialogs.AskPassword(this, fileName, wasWrong),

                PickFiles = () =>
                {
                    var dialog = new Microsoft.Win32.OpenFileDialog
                    {
                        Title = "Choose PDFs",
                        Multiselect = true,
                        Filter = "PDF files|*.pdf|All files|*.*"
                    };
                    // Returns every chosen path, or null on cancel; the All files filter means
                    // non-PDF paths can come back too.
                    return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileNames : null;
                },

                PickFolder = () =>
                {
                    var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose where results are saved" };
                    return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FolderName : null;
                }
            };

            DataContext = _vm;
        }

        private void View_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Only file drops get the Copy cursor and are marked handled in this tunnelling pass;
            // other data keeps the default effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        private async void View_PreviewDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;
            // Marked handled before the await, because event routing finishes as soon as the
            // handler yields.
            e.Handled = true;

            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
                return;

            // An async void handler has no caller to catch its exceptions, so failures from
            // AddFilesAsync are shown as a message here.
            try
            {
                await _vm.AddFilesAsync(paths);
            }
            catch (Exception ex)
            {
                Dialogs.Info(this, ex.Message);
            }
        }
    }
}
