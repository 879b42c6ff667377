/*
 * Hosts the Integrity tab and connects its view model to the desktop: the constructor gives the
 * view model delegates for messages, confirmations, file and folder pickers and the clipboard,
 * then makes it the DataContext. Files dropped anywhere on the view are passed to AddPaths,
 * together with a flag that says which of the two tabs is showing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ReceiptCapture.ViewModels;

namespace ReceiptCapture;

/// <summary>The Integrity tab: makes and checks tamper-evidence manifests. All logic is in <see cref="IntegrityViewModel"/>.</summary>
public partial class IntegrityView : UserControl
{
    private readonly IntegrityViewModel _vm;

    public IntegrityView()
    {
        InitializeComponent();

        // Each picker delegate returns the chosen path, or null when the dialog is cancelled,
        // because ShowDialog's bool? is compared with true.
        _vm = new IntegrityViewModel
        {
            ShowMessage = text => Dialogs.Info(this, text),
            Confirm = text => Dialogs.Confirm(this, text),
            PickFolder = title =>
            {
                OpenFolderDialog dlg = new() { Title = title };
                return dlg.ShowDialog(Window.GetWindow(this)) == true ? dlg.FolderName : null;
            },
            PickManifest = () =>
            {
                OpenFileDialog dlg = new()
                {
                    Title = "Choose an integrity manifest",
                    Filter = "Integrity manifest (*.json)|*.json|All files|*.*",
                };
                return dlg.ShowDialog(Window.GetWindow(this)) == true ? dlg.FileName : null;
            },
            PickSavePath = (title, suggestedName, filter) =>
            {
                SaveFileDialog dlg = new()
                {
                    Title = title,
                    Filter = filter,
                    FileName = suggestedName,
                };
                return dlg.ShowDialog(Window.GetWindow(this)) == true ? dlg.FileName : null;
            },
            CopyToClipboard = text =>
            {
                // A clipboard that another process holds open makes SetText throw COMException;
                // the copy is silently dropped rather than failing.
                try { Clipboard.SetText(text); }
                catch (COMException) { /* clipboard busy — skip */ }
            },
        };

        DataContext = _vm;
    }

    // The whole view is a drop target; which tab is showing decides what is added.
    private void View_PreviewDragOver(object sender, DragEventArgs e)
    {
        // Preview events reach this control before its children, so no child can mark a file drag
        // as handled first.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private void View_PreviewDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;
        // The drop is consumed as soon as it carries file data, even if the payload turns out not
        // to be a string array.
        e.Handled = true;
        // Index 1 is the "Check a folder" tab, so the flag is true only while that tab is showing.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            _vm.AddPaths(paths, ModeTabs.SelectedIndex == 1);
    }
}
