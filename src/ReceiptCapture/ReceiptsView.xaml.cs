/*
 * Hosts the receipts screen by building its view model over a JSON-backed store and a Windows OCR
 * service. The view model is given callbacks for messages, confirmations and file pickers, all
 * owned by this control's window. Dropped files go straight to the view model's import. Ctrl+S
 * first pushes any pending text box edit into its binding and then runs the save command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ReceiptCapture.Core.Storage;
using ReceiptCapture.Services;
using ReceiptCapture.ViewModels;

namespace ReceiptCapture;

public partial class ReceiptsView : UserControl
{
    private readonly MainViewModel _vm;

    public ReceiptsView()
    {
        InitializeComponent();

        // The view model holds no WPF reference; each dialog it needs arrives as a delegate, and
        // the pickers return null on cancel so the caller can tell cancelling apart from a choice.
        _vm = new MainViewModel(new JsonReceiptStore(AppPaths.DataFile, AppVault.Instance), new WindowsOcrService())
        {
            ShowMessage = text => Dialogs.Info(this, text),
            Confirm = text => Dialogs.Confirm(this, text),
            PickFiles = () =>
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Choose receipts or invoices",
                    Multiselect = true,
                    Filter = "Receipts and invoices|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" +
                             "|All files|*.*"
                };
                // ShowDialog returns bool?, so comparing with true treats both false and null as a
                // cancel.
                return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileNames : null;
            },
            PickExportPath = () =>
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Export receipts",
                    Filter = "Excel workbook (*.xlsx)|*.xlsx|CSV file (*.csv)|*.csv",
                    FileName = $"receipts-{DateTime.Today:yyyy-MM-dd}"
                };
                return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null;
            }
        };
        DataContext = _vm;
    }

    private void View_PreviewDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            // Marking the preview event handled keeps child controls from replacing the Copy
            // effect with their own.
            e.Handled = true;
        }
    }

    private async void View_PreviewDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        // Handled is set before the payload check, so no child control processes a file drop even
        // when the data is not a string array.
        e.Handled = true;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }

        try
        {
            // In an async void handler an escaping exception would go unhandled on the dispatcher,
            // so import failures become a message instead.
            await _vm.ImportFilesAsync(paths);
        }
        catch (Exception error)
        {
            Dialogs.Info(this, error.Message);
        }
    }

    private void View_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.S)
        {
            return;
        }

        // An exact comparison means Ctrl+Shift+S or Ctrl+Alt+S do not save.
        if (Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }

        // A TextBox's Text binding updates its source on lost focus by default, and pressing a
        // shortcut does not move focus.
        if (Keyboard.FocusedElement is TextBox box)
        {
            // Apply the focused box's latest text before saving.
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        if (_vm.SaveCommand.CanExecute(null))
        {
            _vm.SaveCommand.Execute(null);
        }

        // The key is consumed even when saving is disabled, so Ctrl+S never reaches other
        // handlers.
        e.Handled = true;
    }

    private void ReceiptGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ReceiptGrid.SelectedItem is not null)
        {
            // Brings the selected receipt into view, including one selected by code rather than by
            // a click.
            ReceiptGrid.ScrollIntoView(ReceiptGrid.SelectedItem);
        }
    }
}
