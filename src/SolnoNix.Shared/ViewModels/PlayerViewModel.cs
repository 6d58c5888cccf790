/*
 * Mutable holder for one player entry: title, competition, language, a start and end time, and a
 * code.
 */
namespace SolnoNix.Shared.ViewModels;

public class PlayerViewModel
{
    public int Id { get; set; }

    public string Title { get; set; }
    public string Competition { get; set; }
    public string Language { get; set; }

    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }

    public string Code { get; set; }
}
