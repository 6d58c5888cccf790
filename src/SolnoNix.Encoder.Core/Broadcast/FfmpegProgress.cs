namespace SolnoNix.Encoder.Core.Broadcast;

/// <summary>One FFmpeg progress tick (bitrate / speed).</summary>
/// <param name="Bitrate">Current encode bitrate, e.g. "96.0kbits/s".</param>
/// <param name="Speed">Encode speed relative to realtime, e.g. "1.0x". Below 1.0x means the encoder can't keep pace with the feed.</param>
/// <param name="TotalSize">Bytes written so far.</param>
/// <param name="OutTimeUs">How much audio the encoder has actually processed, in microseconds. Grows in step with wall-clock time when the stream is running. Null if the tick didn't carry <c>out_time_us</c>.</param>
public sealed record FfmpegProgress(string Bitrate, string Speed, long TotalSize, long? OutTimeUs = null);
