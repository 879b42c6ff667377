/*
 * Hosts the redaction screen by building a view model over a Windows redaction service. The view
 * model receives callbacks for messages, clipboard copies, password prompts and open and save
 * dialogs. A dropped file is opened only if it is the first supported one, and the scroller's size
 * is reported as the viewport. Ctrl with the wheel, plus, minus or zero runs the zoom commands.
 * Dragging on the canvas shows a preview rectangle and, on release, adds a manual region in canvas
 * coordinates. Clicking a region flips its approval, and right-clicking removes a hand-drawn one.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ReceiptCapture.Core.Redaction;
using ReceiptCapture.Services;
using ReceiptCapture.ViewModels;
using Microsoft.Win32;

namespace ReceiptCapture;

public partial class RedactionView : UserControl
{
    private readonly RedactionViewModel _vm;
    /// <summary>
    /// The drag's start point in canvas coordinates, shared by the three mouse handlers; null means
    /// no drag is in progress, which lets move and release events ignore stray input.
    /// </summary>
    private Point? _dragStart;

    public RedactionView()
    {
        InitializeComponent();

        _vm = new RedactionViewModel(new WindowsRedactionService())
        {
            ShowMessage = text => Dialogs.Info(this, text),
            CopyText = text =>
            {
                try
                {
                    // Clipboard.SetText throws ExternalException when another process holds the
                    // clipboard open, and this turns that case into a message instead of a crash.
                    Clipboard.SetText(text);
                }
                catch (ExternalException)
                {
                    Dialogs.Info(this, "The clipboard is busy. Please try again.");
                }
            },
            AskPassword = (fileName, wasWrong) => Dialogs.AskPassword(this, fileName, wasWrong),
            PickFile = () =>
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Choose a file to redact",
                    Filter = "All supported files|*.pdf;*.docx;*.doc;*.rtf;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" +
                             "|PDF files|*.pdf" +
                             "|Word documents|*.docx;*.doc;*.rtf" +
                             "|Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff"
                };
                // A null return tells the view model the user cancelled.
                return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null;
            },
            PickSavePath = suggestedName =>
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Save the redacted copy",
                    Filter = "PDF file|*.pdf",
                    FileName = suggestedName
                };
                return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null;
            }
        };
        DataContext = _vm;
    }

    // ----- dropping a file onto the view opens it -----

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

        e.Handled = true;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }

        // Only the first supported path is opened and the rest are ignored; for example, with
        // paths [a, b] where a classifies as Unsupported, b is opened.
        var first = paths.FirstOrDefault(p => InputFile.Classify(p) != InputKind.Unsupported);
        // Nothing supported was dropped, so the user gets a hint listing the accepted kinds.
        if (first is null)
        {
            Dialogs.Info(this, "Drop a PDF, a Word document (.docx, .doc, .rtf) or an image (.png, .jpg, .tif, …) here.");
            return;
        }

        try
        {
            // Exceptions are caught here because an async void handler has no caller to catch them
            // for it.
            await _vm.OpenAsync(first);
        }
        catch (Exception error)
        {
            Dialogs.Info(this, error.Message);
        }
    }

    // ----- zoom / pan -----

    private void PageScroller_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Reports the scroller's rendered size on every resize, so the view model always works
        // from the current visible area.
        _vm.SetViewport(PageScroller.ActualWidth, PageScroller.ActualHeight);
    }

    private void PageScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Ctrl + wheel zooms; a plain wheel still scrolls the page.
        if (Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }

        // A positive delta (wheel turned away from the user) zooms in and a negative one zooms
        // out; marking it handled stops the scroller from also scrolling.
        Run(e.Delta > 0 ? _vm.ZoomInCommand : _vm.ZoomOutCommand);
        e.Handled = true;
    }

    private void View_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }

        switch (e.Key)
        {
            // Both the main-row key and the numpad key are accepted for each action; any other key
            // leaves the event unhandled.
            case Key.OemPlus or Key.Add:
                Run(_vm.ZoomInCommand);
                e.Handled = true;
                break;
            case Key.OemMinus or Key.Subtract:
                Run(_vm.ZoomOutCommand);
                e.Handled = true;
                break;
            case Key.D0 or Key.NumPad0:
                Run(_vm.ZoomFitCommand);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Honours CanExecute, so a key or wheel press does nothing while the command is disabled.
    /// </summary>
    private static void Run(ICommand command)
    {
        if (command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    // ----- draw a box by dragging across the page -----

    private void DrawCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Positions are taken relative to DrawCanvas, the same space the finished region is
        // reported in.
        var start = e.GetPosition(DrawCanvas);
        _dragStart = start;
        Canvas.SetLeft(PreviewRect, start.X);
        Canvas.SetTop(PreviewRect, start.Y);
        // Resetting the size keeps the previous drag's rectangle from flashing at the new start
        // point.
        PreviewRect.Width = 0;
        PreviewRect.Height = 0;
        PreviewRect.Visibility = Visibility.Visible;
        // Capturing the mouse keeps move and release events coming to the canvas when the pointer
        // leaves it, so a release outside still ends the drag.
        DrawCanvas.CaptureMouse();
    }

    private void DrawCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        // Also requires the left button, so moving without it held never resizes the preview.
        if (_dragStart is not { } start || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var now = e.GetPosition(DrawCanvas);
        // Min and Abs let a drag run in any direction; for example, a start of (100,50) and a
        // pointer at (40,80) give left 40, top 50, width 60 and height 30.
        Canvas.SetLeft(PreviewRect, Math.Min(start.X, now.X));
        Canvas.SetTop(PreviewRect, Math.Min(start.Y, now.Y));
        PreviewRect.Width = Math.Abs(now.X - start.X);
        PreviewRect.Height = Math.Abs(now.Y - start.Y);
    }

    private void DrawCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragStart is not { } start)
        {
            return;
        }

        var end = e.GetPosition(DrawCanvas);
        // State and capture are cleared before the size check, so even a discarded drag fully
        // ends.
        _dragStart = null;
        DrawCanvas.ReleaseMouseCapture();
        PreviewRect.Visibility = Visibility.Collapsed;

        var width = Math.Abs(end.X - start.X);
        var height = Math.Abs(end.Y - start.Y);
        // Both sides must reach 8 units; a 20 by 5 drag is thrown away.
        if (width < 8 || height < 8)
        {
            return; // an accidental click, not a box
        }

        // Passes the top-left corner and size, normalised the same way as the preview.
        _vm.AddManualRegion(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), width, height);
    }

    // ----- clicking a flagged region toggles it; right‑click removes your own boxes -----

    private void Region_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The region element's DataContext is the model itself, so approval flips directly on it;
        // handling the event stops it bubbling on to ancestor handlers.
        if (sender is FrameworkElement { DataContext: RedactionRegion region })
        {
            region.Approved = !region.Approved;
            e.Handled = true;
        }
    }

    private void Region_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The pattern matches only manual regions, so right-clicking a flagged region leaves the
        // event unhandled and the region in place.
        if (sender is FrameworkElement { DataContext: RedactionRegion { IsManual: true } region })
        {
            _vm.RemoveRegion(region);
            e.Handled = true;
        }
    }
}
