/*
 * Normalizes a musical key into the number-plus-A/B form returned by Display, and derives two
 * other forms from it. The key may be written as a letter name, as a number plus A/B, or as a
 * number plus m/d. OpenKey maps the Display form to the number-plus-m/d notation, and Order maps
 * it to a sort rank. Both return null whenever Display does.
 */
using System;
using System.Text.RegularExpressions;

namespace TelleZo.App;

public static class CamelotKey
{
    public static string? OpenKey(string? raw)
    {
        string? c = Display(raw);
        return c is null ? null : $"{(int.Parse(c[..^1]) + 4) % 12 + 1}{(c[^1] == 'A' ? "m" : "d")}";
    }

    public static string? Display(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string value = raw.Trim().Replace("♯", "#").Replace("♭", "b");
        if (Regex.IsMatch(value, "^(?:[1-9]|1[0-2])[md]$", RegexOptions.IgnoreCase))
        {
            // Example: "1m" gives (1+6)%12+1 = 8, so "8A"; OpenKey("8A") computes (8+4)%12+1 = 1
            // and returns "1m", undoing this shift.
            int n = (int.Parse(value[..^1]) + 6) % 12 + 1;
            return n + (char.ToLowerInvariant(value[^1]) == 'm' ? "A" : "B");
        }
        if (Regex.IsMatch(value, "^(?:[1-9]|1[0-2])[AB]$", RegexOptions.IgnoreCase))
            return value.ToUpperInvariant();
        var match = Regex.Match(value, "^([A-Ga-g])([#b]?)(.*)$");
        if (!match.Success) return null;
        string mode = match.Groups[3].Value.Trim();
        bool minor = mode == "m" || mode.Equals("min", StringComparison.OrdinalIgnoreCase) || mode.Equals("minor", StringComparison.OrdinalIgnoreCase);
        if (!minor && mode != "" && mode != "M" && !mode.Equals("maj", StringComparison.OrdinalIgnoreCase) && !mode.Equals("major", StringComparison.OrdinalIgnoreCase))
            return null;
        int pitch = char.ToUpperInvariant(value[0]) switch { 'C' => 0, 'D' => 2, 'E' => 4, 'F' => 5, 'G' => 7, 'A' => 9, _ => 11 };
        // Adding 12 before the modulo keeps flats non-negative, so "Cb" wraps to pitch 11.
        pitch = (pitch + (match.Groups[2].Value == "#" ? 1 : match.Groups[2].Value == "b" ? -1 : 0) + 12) % 12;
        int[] majorByPitch = { 8, 3, 10, 5, 12, 7, 2, 9, 4, 11, 6, 1 };
        int[] minorByPitch = { 5, 12, 7, 2, 9, 4, 11, 6, 1, 8, 3, 10 };
        int number = minor ? minorByPitch[pitch] : majorByPitch[pitch];
        return number + (minor ? "A" : "B");
    }

    public static int? Order(string? raw)
    {
        string? c = Display(raw);
        // Ranks run 0 to 23: "8A" is 14 and "8B" is 15.
        return c is null ? null : (int.Parse(c[..^1]) - 1) * 2 + (c[^1] == 'B' ? 1 : 0);
    }
}
