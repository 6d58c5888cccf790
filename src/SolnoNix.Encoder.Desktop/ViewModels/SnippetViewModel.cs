/*
 * Mirrors the snippet engine's state from `EncoderController.Snippet` into bindable properties and
 * passes stop, cancel and save actions back to it. The constructor subscribes to three engine
 * events, and each handler copies the pushed values into toolkit-generated properties that raise
 * change notifications. `Detach` removes those same handlers. Saving is split with the view: it
 * calls `GetRecordingForSave`, writes the bytes itself, then reports the outcome through
 * `ReportSaved` or `ReportSaveFailed`, which set the encoder's status line.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolnoNix.Encoder.Core;
using SolnoNix.Encoder.Core.Snippet;

namespace SolnoNix.Encoder.Desktop.ViewModels;

/// <summary>
/// State shown by the snippet overlay, switching between: confirm cancel
/// (warn bar with Return to Live + Stop), record (REC bar with the counter +
/// Stop), and review (READY bar with Save + Cancel). The timer is driven by
/// the shared engine, so this view model just mirrors it.
/// </summary>
public sealed partial class SnippetViewModel : ObservableObject
{
    /// <summary>
    /// Kept so `Detach` can unsubscribe, and so commands and save calls can reach the engine after
    /// construction.
    /// </summary>
    private readonly EncoderController _encoder;

    /// <summary>
    /// These initial values are shown until the engine raises its first display, timer or
    /// cancel-text event.
    /// </summary>
    [ObservableProperty] private string _title = "RECORDING SNIPPET";
    [ObservableProperty] private string _kind = "accent";
    [ObservableProperty] private string _subtitle = "";
    [ObservableProperty] private string _timer = "00:00";
    [ObservableProperty] private string _cancelText = "Return to Live";
    /// <summary>
    /// Starting true shows Stop and hides Save, and the attribute also raises change notification
    /// for `ShowSave` whenever this changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSave))]
    private bool _showStop = true;

    /// <summary>Save (review) vs Stop (recording/processing) action button.</summary>
    public bool ShowSave => !ShowStop;

    public SnippetViewModel(EncoderController encoder)
    {
        // While these subscriptions exist the engine's events hold references to this view model,
        // so `Detach` must run to release it.
        _encoder = encoder;
        encoder.Snippet.DisplayChanged += OnDisplay;
        encoder.Snippet.TimerChanged += OnTimer;
        encoder.Snippet.CancelTextChanged += OnCancelText;
    }

    /// <summary>Unsubscribe from the engine when the window closes.</summary>
    public void Detach()
    {
        _encoder.Snippet.DisplayChanged -= OnDisplay;
        _encoder.Snippet.TimerChanged -= OnTimer;
        _encoder.Snippet.CancelTextChanged -= OnCancelText;
    }

    /// <summary>
    /// Applies a whole display state at once, and setting `ShowStop` swaps Stop and Save in the
    /// same update.
    /// </summary>
    private void OnDisplay(SnippetDisplay d)
    {
        Title = d.Title;
        Kind = d.Kind;
        Subtitle = d.Subtitle;
        ShowStop = d.ShowStop;
    }

    private void OnTimer(string text) => Timer = text;

    private void OnCancelText(string text) => CancelText = text;

    /// <summary>
    /// Generates `StopCommand`, and returning the Task makes it an asynchronous command.
    /// </summary>
    [RelayCommand]
    private Task Stop() => _encoder.Snippet.StopRecordingAsync();

    /// <summary>
    /// A plain method rather than a command, so the view calls it directly.
    /// </summary>
    public void Cancel() => _encoder.Snippet.Cancel();

    /// <summary>
    /// The review-step save flow — returns the recorded bytes for the
    /// view to write to wherever the operator picked, or null (status set)
    /// when there's nothing to save.
    /// </summary>
    public byte[]? GetRecordingForSave()
    {
        var bytes = _encoder.Snippet.GetRecordedSnippetWav();
        // A null result means nothing was recorded. The operator sees the status message and the
        // caller gets null.
        if (bytes is null) _encoder.SetStatus("Nothing recorded yet to save.");
        return bytes;
    }

    public string SuggestedFileName => _encoder.Snippet.SuggestedFileName;

    public void ReportSaved(string location) => _encoder.SetStatus($"Snippet saved to {location}");

    /// <summary>
    /// Only the exception's message reaches the status line.
    /// </summary>
    public void ReportSaveFailed(System.Exception ex) => _encoder.SetStatus($"Failed to save snippet: {ex.Message}");
}
