/*
 * Pairs display text with an integer; equality compares both Label and Value.
 */
namespace SolnoNix.Encoder.Desktop.ViewModels;

public sealed record LabelledOption(string Label, int Value);
