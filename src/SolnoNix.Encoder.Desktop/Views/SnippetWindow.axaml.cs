/*
 * Connects the snippet dialog's buttons and window closing to the bound view model. Cancel_Click
 * and CloseProgrammatically set a flag before Close, so OnClosing skips its Cancel call; a
 * title-bar close arrives with the flag clear and calls Cancel there. Save gets WAV bytes from the
 * view model, asks for a path, writes the bytes and reports the outcome.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using SolnoNix.Encoder.Desktop.ViewModels;

namespace SolnoNix.Encoder.Desktop.Views;

public partial class SnippetWindow : Window
{
    // Distinguishes a programmatic close (after save or Cancel) from a user-initiated one
    // (title bar X) so dismissing the window cancels exactly once.
    private bool _closingProgrammatically;
    /// <summary>
    /// Set when Closing fires, so later close requests don't call Close again.
    /// </summary>
    private bool _closing;

    public SnippetWindow()
    {
        InitializeComponent();
        Closing += OnClosing;
    }

    /// <summary>
    /// Null when DataContext is not a SnippetViewModel, so the null-conditional calls do nothing.
    /// </summary>
    private SnippetViewModel? ViewModel => DataContext as SnippetViewModel;

    /// <summary>Close from code (e.g. after a save) without triggering Cancel.</summary>
    public void CloseProgrammatically()
    {
        _closingProgrammatically = true;
        if (!_closing)
        {
            Close();
        }
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // Set before Cancel and Close so that OnClosing does not call Cancel a second time.
        _closingProgrammatically = true;
        ViewModel?.Cancel();
        if (!_closing)
        {
            Close();
        }
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        _closing = true;
        if (_closingProgrammatically)
        {
            return;
        }
        ViewModel?.Cancel();
    }

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm)
        {
            return;
        }
        // A null recording ends the save before any picker is shown.
        var wav = vm.GetRecordingForSave();
        if (wav is null)
        {
            return;
        }

        var options = new FilePickerSaveOptions
        {
            SuggestedFileName = vm.SuggestedFileName,
            DefaultExtension = "wav",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("WAV audio")
                {
                    Patterns = new[] { "*.wav" },
                },
            },
        };
        var file = await StorageProvider.SaveFilePickerAsync(options);
        // Null means the picker was dismissed, so nothing is written or reported.
        if (file is null)
        {
            return;
        }

        try
        {
            await using (var stream = await file.OpenWriteAsync())
            {
                await stream.WriteAsync(wav);
            }
            // Uses the item's name when the storage item has no local path.
            vm.ReportSaved(file.TryGetLocalPath() ?? file.Name);
        }
        catch (Exception ex)
        {
            // Open and write errors go to the view model instead of escaping the async void
            // handler.
            vm.ReportSaveFailed(ex);
        }
    }
}
