using SolnoNix.Shared.ViewModels;

namespace SolnoNix.Encoder.Core.Hub;

/// <summary>
/// The switcher's rules: button labels, which holding clips show at each level, and the wording
/// of the live details card.
/// </summary>
public static class ClipLogic
{
    /// <summary>
    /// Commands get a fixed label; a clip name is shown with its dashes and underscores as spaces,
    /// so "cam-bespoke2" reads "cam bespoke2".
    /// </summary>
    public static string Label(string clipName) => clipName switch
    {
        "live" => "LIVE",
        "start" => "Start",
        "stop" => "Stop",
        _ => clipName.Replace('-', ' ').Replace('_', ' '),
    };

    /// <summary>
    /// Clips of the publishing point's streaming app, widening with the level: 0 only this
    /// publishing point's own, 1 also those for its sport and language, 2 also its sport's in any
    /// language, 3 every clip of the app. A zero id on a clip matches any value, and test clips
    /// show on test instances only.
    /// </summary>
    public static IEnumerable<HoldingClipViewModel> VisibleAt(int level, IEnumerable<HoldingClipViewModel>? clips,
        int streamingAppId, int sportId, int languageId, int pubPointId, bool isTestInstance)
    {
        static bool Fits(int clipValue, int value) => clipValue == 0 || clipValue == value;
        return (clips ?? []).Where(c =>
            !string.IsNullOrEmpty(c.Name)
            && Fits(c.StreamingAppId, streamingAppId)
            && (!c.IsTest || isTestInstance)
            && (level >= 3
                || c.PublishingPointId == pubPointId
                || (c.PublishingPointId == 0 && level >= 1 && Fits(c.SportId, sportId)
                    && (level >= 2 || Fits(c.LanguageId, languageId)))));
    }

    /// <summary>Instances whose name carries "test" are test instances.</summary>
    public static bool IsTestInstance(string instance) =>
        instance.Contains("test", StringComparison.OrdinalIgnoreCase);

    /// <summary>Example: "24 Dec 18:30".</summary>
    public static string FormatDateTime(DateTime utc) =>
        utc.ToString("dd MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Example: "Thu 24 Dec 2026"; "—" without a date.</summary>
    public static string FormatDate(DateTime? utc) =>
        utc?.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "—";

    /// <summary>Example: "18:30–20:15 UTC"; an open end shows only the start.</summary>
    public static string FormatRange(DateTime? start, DateTime? end) => (start, end) switch
    {
        ({ } s, { } e) => $"{s:HH:mm}–{e:HH:mm} UTC",
        ({ } s, null) => $"from {s:HH:mm} UTC",
        _ => "—",
    };

    /// <summary>
    /// The status line of the card and its severity: stopped, scheduled, waiting for the encoder,
    /// switching, live, or holding on a clip.
    /// </summary>
    public static (string Label, string Kind) StreamStatus(bool running, bool connected, string? played,
        string? selected, string? codec, int bitRate, DateTime? start, DateTime? end)
    {
        var now = DateTime.UtcNow;
        bool onAirWindow = start <= now && (end is null || now < end);
        if (!running)
            return onAirWindow ? ("NOT STARTED", "err") : start > now ? ("SCHEDULED", "normal") : ("STOPPED", "normal");
        if (!connected)
            return ("WAITING FOR ENCODER", onAirWindow ? "err" : "warn");
        if (!string.IsNullOrEmpty(selected) && selected != played)
            return ($"SWITCHING TO {selected}", "warn");
        if (played == "live")
            return string.IsNullOrEmpty(codec) || bitRate <= 0 ? ("LIVE — NO AUDIO", "warn") : ("LIVE", "live");
        return string.IsNullOrEmpty(played) ? ("RUNNING", "accent") : ($"HOLDING: {played}", "accent");
    }

    /// <summary>
    /// Status chips for the stream monitor's alert codes, e.g. "low_level" becomes "LOW LEVEL".
    /// Silence alerts mean nothing while no input is connected (the NO INPUT chip already says
    /// it), so they are left out then.
    /// </summary>
    public static IEnumerable<(string Label, string Severity)> StreamAlerts(IEnumerable<string>? alerts, bool connected) =>
        (alerts ?? [])
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Where(a => connected || !a.Contains("silence", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(a => (a.Replace('_', ' ').Replace('-', ' ').ToUpperInvariant(),
                a.Contains("silence", StringComparison.OrdinalIgnoreCase) || a.Contains("clip", StringComparison.OrdinalIgnoreCase) ? "err" : "warn"));
}
