namespace SolnoNix.Shared.ViewModels;

/// <summary>One roster reminder file as the dashboard shows it (PA-23).</summary>
public class ReminderViewModel
{
    /// <summary>Full S3 key of the reminder file (opaque handle the browser deletes with).</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Event title drawn from the filename's title slug.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Reminder instant (UTC) drawn from the filename's second-precise timestamp.</summary>
    public DateTime DueUtc { get; set; }

    /// <summary>Multi-line text body shown on the device; null/empty means title-only reminder.</summary>
    public string? Details { get; set; }
}
