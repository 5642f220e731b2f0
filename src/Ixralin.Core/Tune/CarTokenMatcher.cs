/*
 * Splits names into lowercase word tokens and flattens names for comparison; GenericTokens is an
 * ordinal set of lowercase class and team words.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixralin.Core.Tune;

public static class CarTokenMatcher
{
    public static readonly HashSet<string> GenericTokens = new(StringComparer.Ordinal)
    {
        "gt3", "gte", "lmgt3", "gt", "lmp2", "lmp3", "lmh", "lmdh", "hypercar", "hy",
        "custom", "team", "racing",
    };

    public static HashSet<string> Tokenize(string s)
    {
        HashSet<string> set = new(StringComparer.Ordinal);
        foreach (string t in s.Split(
                     new[] { ' ', '_', '-', '#', '/', '\\', '"', '(', ')', ',', '.', ':' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            string lower = t.ToLowerInvariant();
            // Pure-digit tokens are dropped, so "Team_21 GT3" yields team and gt3.
            if (!lower.All(char.IsDigit))
            {
                set.Add(lower);
            }
        }

        return set;
    }

    public static string Normalize(string s) => new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
}
