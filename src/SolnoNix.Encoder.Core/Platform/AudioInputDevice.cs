/*
 * Immutable record for one audio input device, mono and non-loopback by default.
 */
namespace SolnoNix.Encoder.Core.Platform;

public sealed record AudioInputDevice(int Id, string Name, int Channels = 1, bool IsLoopback = false, int SampleRate = 0);
