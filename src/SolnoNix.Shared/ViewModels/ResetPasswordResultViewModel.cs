namespace SolnoNix.Shared.ViewModels;

/// <summary>
/// Outcome of a dashboard password reset (PA-150). The dashboard never learns the server's
/// generated password: the user either received it by email (no temp password returned) or,
/// when the server couldn't mail it, the temp password is handed back here so the dashboard
/// can hand it over manually.
/// </summary>
public class ResetPasswordResultViewModel
{
    /// <summary>
    /// False covers both a mail failure and a missing address on file, so read Email and
    /// TempPassword to tell which.
    /// </summary>
    public bool EmailSent { get; set; }

    /// <summary>The address the temp password was mailed to (null when it was not mailed).</summary>
    public string Email { get; set; }

    /// <summary>
    /// Set only when <see cref="EmailSent"/> is false; mailing failed or no address is on file.
    /// </summary>
    public string TempPassword { get; set; }
}
