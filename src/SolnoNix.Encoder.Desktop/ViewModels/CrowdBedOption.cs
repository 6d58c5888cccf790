/*
 * Holds three strings; two instances are equal only when Key, Name and Path all match.
 */
namespace SolnoNix.Encoder.Desktop.ViewModels;

public sealed record CrowdBedOption(string Key, string Name, string Path);
