/*
 * Holds one update's version, notes, URL, size and optional hash and date.
 */
namespace Tonnel.Core;

/// <summary>
/// Sha256 and Date may be null.
/// </summary>
public sealed record UpdateInfo(
    Version Version,
    string Notes,
    string Url,
    long Size,
    string? Sha256,
    string? Date);
