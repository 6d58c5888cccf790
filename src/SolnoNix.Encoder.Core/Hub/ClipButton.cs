namespace SolnoNix.Encoder.Core.Hub;

/// <summary>
/// One switcher button: the clip (or command) name it sends, its label, and whether it is playing,
/// requested, or sent and not yet confirmed.
/// </summary>
public sealed record ClipButton(string Name, string Label, bool IsCurrent, bool IsSelected, bool IsPending);
