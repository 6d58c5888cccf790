/*
 * An immutable record holding a snippet's title, kind, subtitle and ShowStop flag for display.
 */
namespace SolnoNix.Encoder.Core.Snippet;


public sealed record SnippetDisplay(
    string Title,
    string Kind,
    string Subtitle,
    bool ShowStop);
