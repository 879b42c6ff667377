/*
 * Hosts the shredding screen by building its view model. The view model gets callbacks for
 * messages, a confirmation prompt meant for destructive actions, and file and folder pickers owned
 * by this control's window. Files or folders dropped on the view go to the view model's path list,
 * and any failure is shown as a message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ReceiptCapture.ViewModels;
using Microsoft.Win32;

namespace ReceiptCapture;

public partial class ShredderView : UserControl
{
    private readonly ShredderViewModel _vm;

    public ShredderView()
    {
        InitializeComponent();

        _vm = new ShredderViewModel
        {
            ShowMessage = text => Dialogs.Info(this, text),
            Confirm = text => Dialogs.ConfirmDestructive(this, text),
            PickFiles = () =>
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Choose files to shred",
                    Multiselect = true,
                    Filter = "All files|*.*"
                };
                // Several files may be chosen at once; null tells the view model the user
                // cancelled.
                return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileNames : null;
            },
            PickFolder = () =>
            {
                var dialog = new OpenFolderDialog { Title = "Choose a folder to shred" };
                // Returns the single chosen folder path, or null on cancel.
                return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FolderName : null;
            }
        };
        DataContext = _vm;
    }

    private void View_PreviewDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private async void View_PreviewDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        // Handled is set before the payload check, so child controls never process a file drop
        // here.
        e.Handled = true;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }

        try
        {
            // Dropped paths may mix files and folders and are passed on unchanged; errors are
            // caught because this async void handler has no caller.
            await _vm.AddPathsAsync(paths);
        }
        catch (Exception error)
        {
            Dialogs.Info(this, error.Message);
        }
    }
}
