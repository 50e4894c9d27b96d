using System;
using System.Linq;

namespace GUI.Common;

/// <summary>
/// How the option catalogue is searched.
/// </summary>
internal static class SearchMatch
{
    /// <summary>
    /// True when <paramref name="haystack"/> holds every whitespace-separated token of
    /// <paramref name="query"/>, case-insensitively. A blank query matches everything.
    /// </summary>
    public static bool Matches(string haystack, string query)
    {
        var tokens = Tokens(query);
        if (tokens.Length == 0)
        {
            return true;
        }

        foreach (var token in tokens)
        {
            // Uses the current culture, so results can differ with the user's locale.
            if (!haystack.Contains(token, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Ranks a match produced by <see cref="Matches"/>: every token appearing as a whole word
    /// outranks a match where some token only occurs inside a longer word.
    /// Lower is better, so the caller sorts ascending and keeps ties in catalogue order.
    /// </summary>
    public static int Rank(string haystack, string query)
    {
        var tokens = Tokens(query);
        if (tokens.Length == 0)
        {
            return 0;
        }

        foreach (var token in tokens)
        {
            if (!ContainsWholeWord(haystack, token))
            {
                // Rank has only two tiers: 0 when every token is a whole word, 1 otherwise; it
                // does not check that the tokens match at all.
                return 1;
            }
        }

        return 0;
    }

    private static string[] Tokens(string query)
    {
        // A null separator array splits on any whitespace; RemoveEmptyEntries makes runs of spaces
        // and a blank query give no tokens.
        return query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    }

    private static bool ContainsWholeWord(string haystack, string token)
    {
        var index = 0;
        // Stops once too few characters remain for the token to fit.
        while (index <= haystack.Length - token.Length)
        {
            var found = haystack.IndexOf(token, index, StringComparison.CurrentCultureIgnoreCase);
            if (found < 0)
            {
                return false;
            }

            // Word edges are any non-letter, non-digit character, so in "frame-rate", "rate"
            // counts as a whole word.
            var before = found == 0 || !char.IsLetterOrDigit(haystack[found - 1]);
            var after = found + token.Length >= haystack.Length || !char.IsLetterOrDigit(haystack[found + token.Length]);
            if (before && after)
            {
                return true;
            }

            // Moves on by one character, not by the token length, so overlapping occurrences are
            // still tried.
            index = found + 1;
        }

        return false;
    }
}
