using System;
using System.Collections.Generic;
using System.Linq;

namespace SolnoNix.Shared.Helpers;

/// <summary>
/// Decoded view of a comma-separated stream grant list: bare ints are stream
/// ids, "app:{id}" grants every stream of that app, and the bare token
/// "examples" grants example streams. Unknown or malformed tokens are ignored,
/// so nothing malformed is ever granted.
/// </summary>
public sealed record StreamGrants(
    IReadOnlyList<int> StreamIds,
    IReadOnlyList<int> AppIds,
    bool Examples)
{
    public const string AppPrefix = "app:";
    public const string ExamplesToken = "examples";
    /// <summary>
    /// Instance-name prefix identifying example streams (matched case-insensitively).
    /// </summary>
    public const string ExamplePrefix = "example";

    public static StreamGrants Empty { get; } = new(Array.Empty<int>(), Array.Empty<int>(), false);

    /// <summary>
    /// Order of checks matters: the examples token and "app:" prefix are tested before a bare int.
    /// Duplicates are skipped, so "5,5,app:2,APP:2" gives StreamIds [5], AppIds [2].
    /// </summary>
    public static StreamGrants Parse(string? csv)
    {
        List<int> streamIds = new();
        List<int> appIds = new();
        bool examples = false;
        // Null or empty input yields no grants; blank tokens from ",," are dropped and whitespace
        // around tokens is trimmed.
        foreach (string token in (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (token.Equals(ExamplesToken, StringComparison.OrdinalIgnoreCase))
            {
                examples = true;
            }
            else if (token.StartsWith(AppPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // "app:" with a non-int tail, such as "app:x", grants nothing and does not fall
                // through to the stream-id check.
                if (int.TryParse(token.AsSpan(AppPrefix.Length), out int appId) && !appIds.Contains(appId))
                {
                    appIds.Add(appId);
                }
            }
            else if (int.TryParse(token, out int id) && !streamIds.Contains(id))
            {
                streamIds.Add(id);
            }
        }
        return new StreamGrants(streamIds, appIds, examples);
    }

    /// <summary>
    /// Output order is stream ids, then app tokens, then "examples"; null lists count as empty.
    /// Parse of the result restores the same sets.
    /// </summary>
    public static string Format(IEnumerable<int> streamIds, IEnumerable<int> appIds, bool examples) =>
        string.Join(',',
            (streamIds ?? Array.Empty<int>()).Distinct().Select(i => i.ToString())
            .Concat((appIds ?? Array.Empty<int>()).Distinct().Select(i => AppPrefix + i))
            .Concat(examples ? new[] { ExamplesToken } : Array.Empty<string>()));

    /// <summary>
    /// Round-trips through Parse, though an input "APP:" token comes out lowercase.
    /// </summary>
    public string Format() => Format(StreamIds, AppIds, Examples);

    /// <summary>
    /// True when the stream instance name starts with <see cref="ExamplePrefix"/>.
    /// </summary>
    public static bool IsExample(string? instance) =>
        instance is not null && instance.StartsWith(ExamplePrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the stream is listed by stream id; otherwise an example stream
    /// is covered only by the examples allowance, and any other stream by its
    /// app's grant.
    /// </summary>
    public bool Grants(int streamId, int streamingAppId, string? instance) =>
        StreamIds.Contains(streamId)
        || (IsExample(instance)
            ? Examples
            : AppIds.Contains(streamingAppId));
}
