using System;
using System.Collections.Generic;
using System.Linq;

namespace SolnoNix.Shared.Helpers;

/// <summary>
/// One allowed (language, sport) pairing for a user. Travels as the
/// <see cref="ClaimType"/> claim ("{LanguageId}:{SportId}" tokens, comma-separated)
/// and as the compact composite <see cref="Key"/>
/// (LanguageId * <see cref="KeyMultiplier"/> + SportId).
/// </summary>
public readonly record struct LanguageSport(int LanguageId, int SportId)
{
    /// <summary>
    /// Claim carrying the user's granted (language, sport) pairs, parsed by
    /// <see cref="ParseList(string)"/>.
    /// </summary>
    public const string ClaimType = "languagesports";

    /// <summary>
    /// Multiplier used to pack a pair into <see cref="Key"/>.
    /// </summary>
    public const long KeyMultiplier = 1_000_000;

    /// <summary>
    /// Composite key (<c>LanguageId * KeyMultiplier + SportId</c>).
    /// </summary>
    public long Key => LanguageId * KeyMultiplier + SportId;

    /// <summary>
    /// Same "{LanguageId}:{SportId}" form that TryParse reads, so a formatted token always parses
    /// back to an equal value.
    /// </summary>
    public override string ToString() => $"{LanguageId}:{SportId}";

    /// <summary>Parses one "{languageId}:{sportId}" token; false if either half isn't an int.</summary>
    public static bool TryParse(string? token, out LanguageSport value)
    {
        // Reset up front so every false return leaves value as default (0:0).
        value = default;
        string[]? parts = token?.Split(':');
        // Exactly one colon is required; "1:2:3" or a bare "5" fails. The trailing assignment only
        // stores the result, and "is var _" keeps the whole expression true.
        return parts is { Length: 2 }
            && int.TryParse(parts[0], out int lang)
            && int.TryParse(parts[1], out int sport)
            && (value = new LanguageSport(lang, sport)) is var _;
    }

    /// <summary>
    /// Lenient parser for comma-separated wire text: splits on commas and trims
    /// whitespace. Malformed tokens are skipped rather than throwing.
    /// </summary>
    public static List<LanguageSport> ParseList(string? csv) =>
        (csv ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(t => TryParse(t, out LanguageSport v) ? (LanguageSport?)v : null)
        .Where(v => v.HasValue)
        .Select(v => v!.Value)
        .Distinct()
        .ToList();

    /// <summary>
    /// Null input yields an empty string; duplicates are dropped, first occurrence order kept, e.g.
    /// {1:2, 1:2, 3:4} gives "1:2,3:4".
    /// </summary>
    public static string FormatList(IEnumerable<LanguageSport> values) =>
        string.Join(',', (values ?? Array.Empty<LanguageSport>()).Distinct().Select(v => v.ToString()));
}
