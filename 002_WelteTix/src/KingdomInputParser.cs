/*
 * Turns free-text kingdom input into distinct kingdom numbers, kept in first-seen order. Unicode
 * dashes are normalized, spaces around dashes are removed, and the text is split on commas,
 * semicolons and whitespace. Each token is either a single number or an a-b range. Every problem
 * is thrown as a FormatException with a user-facing message, and a successful result holds between
 * 1 and MaximumKingdoms numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace WelteTix;

internal static class KingdomInputParser
{
    /// <summary>
    /// Limits both the span of a single range and the total number of distinct kingdoms.
    /// </summary>
    public const int MaximumKingdoms = 100;
    private const int MaximumKingdomNumber = 999999;

    public static IReadOnlyList<int> Parse(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new FormatException("Укажите хотя бы одно королевство.");
        }

        // Spreadsheet workbooks commonly turn an ASCII hyphen into an en-dash
        // during copy/paste. Normalize the common Unicode dash forms instead
        // of asking users to manually remove formatting.
        var normalized = input
            .Replace('‐', '-')   // hyphen
            .Replace('‑', '-')   // non-breaking hyphen
            .Replace('‒', '-')   // figure dash
            .Replace('–', '-')   // en dash
            .Replace('—', '-')   // em dash
            .Replace('−', '-');  // minus sign
        // Turns "10 - 20" into "10-20", so the whitespace split below keeps the range as one
        // token.
        normalized = Regex.Replace(normalized, @"\s*-\s*", "-").Trim();

        var parts = Regex.Split(normalized, @"[,;\s]+")
            .Where(part => !string.IsNullOrWhiteSpace(part));
        var result = new List<int>();
        var seen = new HashSet<int>();

        foreach (var part in parts)
        {
            // "5" yields one part and "5-9" yields two. "5-9-12" yields three and is rejected.
            // "-5" yields an empty first part, which ParseNumber rejects.
            var bounds = part.Split('-');
            if (bounds.Length == 1)
            {
                Add(ParseNumber(bounds[0], part), result, seen);
                continue;
            }

            if (bounds.Length != 2)
            {
                throw new FormatException("Некорректный фрагмент: " + part);
            }

            int first = ParseNumber(bounds[0], part);
            int last = ParseNumber(bounds[1], part);
            if (last < first)
            {
                throw new FormatException("Диапазон " + part + " указан в обратном порядке.");
            }
            // Uses long arithmetic for the count. For example, 1-100 has 100 kingdoms and passes,
            // while 1-101 is rejected.
            if ((long)last - first + 1 > MaximumKingdoms)
            {
                throw new FormatException($"Диапазон {part} содержит больше {MaximumKingdoms} королевств.");
            }

            for (int kingdom = first; kingdom <= last; kingdom++)
            {
                Add(kingdom, result, seen);
            }
        }

        if (result.Count == 0)
        {
            throw new FormatException("Укажите хотя бы одно королевство.");
        }
        return result;
    }

    private static int ParseNumber(string value, string fragment)
    {
        // NumberStyles.None accepts digits only, with no sign, spaces or separators. Zero, values
        // above 999999 and int overflow all fail.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int kingdom) ||
            kingdom <= 0 || kingdom > MaximumKingdomNumber)
        {
            throw new FormatException("Некорректный номер королевства: " + fragment);
        }
        return kingdom;
    }

    private static void Add(int kingdom, ICollection<int> result, ISet<int> seen)
    {
        // Duplicates are skipped without error and do not count toward the limit. "1-100, 50"
        // passes, but "1-100, 101" throws.
        if (!seen.Add(kingdom))
        {
            return;
        }
        if (result.Count >= MaximumKingdoms)
        {
            throw new FormatException($"За один запуск можно проверить не более {MaximumKingdoms} королевств.");
        }
        result.Add(kingdom);
    }
}
