/*
 * Builds a fixed-width error window in code, with a heading, the wrapped message and an OK button
 * that closes it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SolnoNix.Encoder.Desktop.Views;

/// <summary>
/// A small themed prompt for an error, shown with or without an owner window.
/// </summary>
public static class ErrorDialog
{
    public static void Show(Window? owner, string message)
    {
        var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 80 };
        ok.Classes.Add("secondary");

        // Without an owner the dialog stands alone, so it gets a taskbar entry and is centred on
        // screen; with an owner it is centred over that window instead.
        var dialog = new Window
        {
            Title = "Broadcast Encoder",
            Width = 400,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = owner is null,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(22),
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Something went wrong",
                        FontSize = 15, FontWeight = FontWeight.SemiBold,
                    },
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    ok,
                },
            },
        };
        ok.Click += (_, _) => dialog.Close();

        // Show returns at once either way: the task from the modal ShowDialog is discarded, so the
        // caller does not wait for the user to press OK.
        if (owner is null) dialog.Show();
        else _ = dialog.ShowDialog(owner);
    }
}
