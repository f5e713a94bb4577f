using System.Globalization;

namespace SyriVan.Client;

internal static class RecentSearch
{
    /// <summary>
    /// An empty query matches everything; names match ignoring case and accents.
    /// </summary>
    internal static bool Matches(string name, string id, string query)
    {
        string text = (query ?? "").Trim();
        if (text.Length == 0) return true;
        if (CultureInfo.InvariantCulture.CompareInfo.IndexOf(name ?? "", text,
            CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0) return true;
        // ID search only applies to queries of digits and separators; separators are dropped, so
        // "123 456" or "123-456" finds ID digits 123456.
        if (!text.All(c => c is >= '0' and <= '9' || char.IsWhiteSpace(c) || c is '-' or '.')) return false;
        string digits = new(text.Where(c => c is >= '0' and <= '9').ToArray());
        return digits.Length > 0 && id.IndexOf(digits, StringComparison.Ordinal) >= 0;
    }
}
