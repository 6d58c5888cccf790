/*
 * Connects the window to its main view model: the model is activated when the window opens and
 * shut down when it closes. The model's requests open or close a snippet dialog and copy text, and
 * pointer entry into the preview area triggers a refresh.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SolnoNix.Encoder.Desktop.ViewModels;

namespace SolnoNix.Encoder.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set when the view model opens a snippet and cleared when it reports the snippet closed.
    /// </summary>
    private SnippetWindow? _snippetWindow;

    public MainWindow()
    {
        // Read before the XAML is loaded: the labels are plain properties, so their bindings
        // only see values already set when the window's controls are created.
        ReadBuildLabels();
        InitializeComponent();
        Opened += (_, _) => ViewModel?.Activate();
        Closing += (_, _) => ViewModel?.Shutdown();
    }

    /// <summary>
    /// Null when DataContext is not a MainViewModel, which turns each handler into a no-op.
    /// </summary>
    private MainViewModel? ViewModel => DataContext as MainViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (ViewModel is { } vm)
        {
            vm.SnippetOpened += OpenSnippetWindow;
            vm.SnippetClosed += CloseSnippetWindow;
            vm.CopyToClipboardRequested += CopyToClipboard;
        }
    }

    private void CopyToClipboard(string text)
    {
        try
        {
            // Exceptions thrown while building or setting the clipboard data here are discarded.
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateText(text));
            Clipboard?.SetDataAsync(data);
        }
        catch
        {
        }
    }

    private void OpenSnippetWindow(SnippetViewModel snippet)
    {
        _snippetWindow = new SnippetWindow { DataContext = snippet };
        // ShowDialog is not awaited, so this returns while the dialog is still open.
        _snippetWindow.ShowDialog(this);
    }

    private void CloseSnippetWindow(bool closeWindow)
    {
        // The field is cleared first, so a repeated close request finds no window; with
        // closeWindow false the window is only forgotten.
        var window = _snippetWindow;
        _snippetWindow = null;
        if (closeWindow)
        {
            window?.CloseProgrammatically();
        }
    }

    private void CloseUserMenu(object? sender, RoutedEventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => UserMenuButton.Flyout?.Hide(), Avalonia.Threading.DispatcherPriority.Background);

    private void PreviewArea_PointerEntered(object? sender, PointerEventArgs e) =>
        ViewModel?.RefreshPreview();
}
