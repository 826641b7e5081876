/*
 * Trims a string, or returns the fallback when it is null, empty or whitespace.
 */
namespace ZalvoBex.Windows;

internal static class StringExtensions
{
    public static string TrimOrFallback(this string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
