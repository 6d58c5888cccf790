/*
 * Mutable view model for a publishing point: its identity, streaming app and channel, status
 * flags, current and requested items, connection count and audio format.
 */
namespace SolnoNix.Shared.ViewModels;

public class PublishingPointViewModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Instance { get; set; }

    public int StreamingAppId { get; set; }
    public int Channel { get; set; }

    public string StreamingApp { get; set; }

    public bool IsVideo { get; set; }

    public DateTime LastUpdate { get; set; }

    public bool IsRunning { get; set; }
    public bool IsConnected { get; set; }

    public string CurrentItem { get; set; }
    public string RequestedItem { get; set; }

    public int ConnectionCount { get; set; }

    /// <summary>WMP transport port (PA-27). Null for points without live stats.</summary>
    public int? RtpPort { get; set; }

    /// <summary>
    /// These mirror the playback state record's codec, bit rate and sample rate; unassigned, they
    /// stay null and zero.
    /// </summary>
    public string CodecName { get; set; }
    public int BitRate { get; set; }
    public int SampleRate { get; set; }
}
