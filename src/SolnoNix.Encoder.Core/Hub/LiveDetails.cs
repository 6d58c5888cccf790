/*
 * Holds one snapshot of live stream details as display-ready strings, plus a live flag and status
 * chips.
 */
using System.Collections.Generic;

namespace SolnoNix.Encoder.Core.Hub;

/// <summary>
/// Record equality compares Chips by list reference, not by the chips in it.
/// </summary>
public sealed record LiveDetails(
    string PubPoint,
    string StatusLabel,
    bool StatusIsLive,
    string Broadcast,
    string BroadcastDescription,
    string Date,
    string CurrentItem,
    string Window,
    string Bitrate,
    string SampleRate,
    string Codec,
    string Listeners,
    IReadOnlyList<StatusChip> Chips);
