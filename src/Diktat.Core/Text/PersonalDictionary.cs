/*
 * Turns user-edited text lines into replacement pairs, writes them back in the same arrow form,
 * and applies them to text as whole-word, case-insensitive substitutions. Parse and Format
 * round-trip through the "→" separator. Apply works through entries longest trimmed phrase first,
 * so a longer phrase is replaced before a shorter phrase inside it can match.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Diktat.Text;

/// <summary>One dictionary line: <c>From</c> is replaced by <c>To</c>.</summary>
internal sealed class Replacement
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
}

/// <summary>
/// Whole-word, case-insensitive replacements, longest phrase first.
/// The replacement text is inserted literally.
/// </summary>
internal static class PersonalDictionary
{
    private static readonly string[] Arrows = ["→", "=>", "->", "="];

    public static string Apply(string text, IEnumerable<Replacement> entries)
    {
        foreach (var e in entries.Where(e => e.From.Trim().Length > 0).OrderByDescending(e => e.From.Trim().Length))
        {
            // Regex.Escape turns each space into "\ ", so this lets a space in the phrase match
            // any run of whitespace, e.g. "new york" also matches "new  york".
            var from = Regex.Escape(e.From.Trim()).Replace(@"\ ", @"\s+");
            text = Regex.Replace(text, $@"(?<!\w){from}(?!\w)", e.To.Trim().Replace("$", "$$"),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        return text;
    }

    public static List<Replacement> Parse(string lines)
    {
        var list = new List<Replacement>();
        foreach (var raw in lines.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // Order matters: if "=" came before "=>", the line "a => b" would split into "a" and
            // "> b". A separator found at position 0 is skipped and the next one is tried.
            foreach (var sep in Arrows)
            {
                var i = line.IndexOf(sep, StringComparison.Ordinal);
                if (i <= 0) continue;
                var from = line[..i].Trim();
                var to = line[(i + sep.Length)..].Trim();
                if (from.Length > 0) list.Add(new() { From = from, To = to });
                break;
            }
        }
        return list;
    }

    public static string Format(IEnumerable<Replacement> entries)
    {
        var sb = new StringBuilder();
        foreach (var e in entries) sb.Append(e.From).Append(" → ").Append(e.To).Append('\n');
        return sb.ToString().TrimEnd('\n');
    }
}
