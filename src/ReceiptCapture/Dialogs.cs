/*
 * Builds the app's modal prompts. Each static method takes any element as an anchor, finds the
 * window hosting it and makes that window the owner, so the prompt sits over it. An anchor outside
 * any window gives an unowned prompt centred on screen. Info, Confirm and ConfirmDestructive wrap
 * MessageBox. AskText and AskPassword assemble a small window in code and return the entered text,
 * or null when the user closes it without accepting.
 */
using System.Windows;
using System.Windows.Controls;

namespace ReceiptCapture
{
    /// <summary>
    /// Small modal prompts.
    /// </summary>
    public static class Dialogs
    {
        /// <summary>
        /// Caption shown on every message box and on the windows built by AskText and AskPassword.
        /// </summary>
        private const string Title = "Aegis Docs";

        public static void Info(DependencyObject anchor, string text)
        {
            // GetWindow returns null when the anchor isn't inside a window, so the owner-less
            // overload is used in that case.
            var owner = Window.GetWindow(anchor);
            if (owner != null)
                MessageBox.Show(owner, text, Title, MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(text, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns true only for Yes; No, or any other result, counts as a refusal.
        /// </summary>
        public static bool Confirm(DependencyObject anchor, string text)
        {
            var owner = Window.GetWindow(anchor);
            var answer = owner != null
                ? MessageBox.Show(owner, text, Title, MessageBoxButton.YesNo, MessageBoxImage.Question)
                : MessageBox.Show(text, Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            return answer == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Yes/No warning whose default answer is No.
        /// </summary>
        public static bool ConfirmDestructive(DependencyObject anchor, string text)
        {
            var owner = Window.GetWindow(anchor);
            // The last argument makes No the default button, so pressing Enter straight away
            // declines rather than going ahead.
            var answer = owner != null
                ? MessageBox.Show(owner, text, Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                : MessageBox.Show(text, Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            return answer == MessageBoxResult.Yes;
        }

        /// <summary>Single-line text prompt. Returns null if cancelled.</summary>
        public static string? AskText(DependencyObject anchor, string question, string initial)
        {
            var owner = Window.GetWindow(anchor);
            var prompt = new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
            var box = new TextBox { Text = initial, Margin = new Thickness(0, 10, 0, 0), MinWidth = 300 };
            // IsDefault lets Enter fire OK, and IsCancel on Cancel lets Escape close the window
            // with DialogResult false.
            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 84, Margin = new Thickness(0, 0, 8, 0) };
            var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 84 };
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            var dialog = new Window
            {
                Title = Title,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Owner = owner,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Content = new StackPanel { Margin = new Thickness(20), Children = { prompt, box, buttons } },
            };

            string? result = null;
            ok.Click += (_, _) =>
            {
                // Blank or whitespace-only input leaves the window open, so an empty answer is
                // never accepted; non-blank text is returned exactly as typed, surrounding spaces
                // included.
                if (string.IsNullOrWhiteSpace(box.Text))
                    return;
                result = box.Text;
                // Setting DialogResult closes the modal window and makes ShowDialog return true.
                dialog.DialogResult = true;
            };
            dialog.Loaded += (_, _) =>
            {
                // Focuses the box and selects the initial text once the window is shown, so the
                // first keystroke replaces it.
                box.Focus();
                box.SelectAll();
            };

            // Cancel, Escape or the close box leave DialogResult false, so null comes back even if
            // result was never touched.
            return dialog.ShowDialog() == true ? result : null;
        }

        /// <summary>
        /// Password prompt for an encrypted PDF. Returns null if the reader cancels.
        /// </summary>
        public static string? AskPassword(DependencyObject anchor, string fileName, bool previousWasWrong)
        {
            var owner = Window.GetWindow(anchor);

            // The wording depends on previousWasWrong, so a caller retrying after a failed open
            // can tell the user the last attempt failed.
            var question = new TextBlock
            {
                Text = previousWasWrong
                    ? $"That password didn't work. Try again for {fileName}:"
                    : $"{fileName} is password-protected. Enter its password to open it:",
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 360
            };
            // A PasswordBox masks the input; its text is read through Password when Open is
            // pressed.
            var box = new PasswordBox { Margin = new Thickness(0, 10, 0, 0), MinWidth = 300 };
            var ok = new Button { Content = "Open", IsDefault = true, MinWidth = 84, Margin = new Thickness(0, 0, 8, 0) };
            var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 84 };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            var dialog = new Window
            {
                Title = Title,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Owner = owner,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Content = new StackPanel { Margin = new Thickness(20), Children = { question, box, buttons } },
            };

            string? result = null;
            ok.Click += (_, _) =>
            {
                // Only an empty password is refused; unlike AskText, a password made only of
                // spaces is accepted.
                if (box.Password.Length == 0)
                    return;
                result = box.Password;
                dialog.DialogResult = true;
            };
            // Focus only, since a PasswordBox starts empty and has nothing to select.
            dialog.Loaded += (_, _) => box.Focus();

            return dialog.ShowDialog() == true ? result : null;
        }
    }
}
