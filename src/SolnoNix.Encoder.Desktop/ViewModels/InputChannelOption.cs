/*
 * Pairs display text with a channel number; equality checks Label and Channel together.
 */
namespace SolnoNix.Encoder.Desktop.ViewModels;

public sealed record InputChannelOption(string Label, int Channel);
