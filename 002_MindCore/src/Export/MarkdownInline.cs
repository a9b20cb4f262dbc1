/*
 * Splits inline Markdown text into styled runs using one generated regex whose alternatives each
 * capture into a numbered group. Parse walks the matches left to right and emits any unmarked gap
 * as a plain run. It hands each match to Build, which checks the groups in a fixed order to choose
 * the style, link target or image URL. Plain joins the run texts to strip the markup.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Mind.Core.Export;

/// <summary>
/// Parte el texto de un bloque Markdown en runs con estilo de carácter.
/// </summary>
public static partial class MarkdownInline
{
    /// <summary>
    /// These numbers follow the order of the capturing parentheses in the pattern, so reordering
    /// its alternatives requires renumbering them.
    /// </summary>
    private const int ImageAlt = 1, ImageUrl = 2, LinkLabel = 3, LinkHref = 4;
    private const int Code = 5, Bold = 6, Strike = 7, Italic = 8;

    /// <summary>
    /// Italic needs a lone asterisk not preceded by an asterisk or word character, so "a*b*c" stays
    /// plain.
    /// </summary>
    [GeneratedRegex("!\\[([^\\]]*)\\]\\(([^)\\s]+)\\)|\\[([^\\]]+)\\]\\(([^)\\s]+)\\)"
        + "|`([^`]+)`|\\*\\*([^*]+)\\*\\*|~~([^~]+)~~|(?<![*\\w])\\*([^*\\n]+)\\*(?!\\*)")]
    private static partial Regex Marks();

    /// <summary>Runs en orden; el texto sin marcas sale como runs planos.</summary>
    public static IReadOnlyList<MdRun> Parse(string text)
    {
        var s = text ?? string.Empty;
        var runs = new List<MdRun>();
        int prev = 0;
        foreach (Match m in Marks().Matches(s))
        {
            if (m.Index > prev)
                runs.Add(new MdRun(s[prev..m.Index], MdRunStyle.None, null, null));
            runs.Add(Build(m));
            // For "a **b** c", prev moves to just after the closing "**", so the trailing gap is "
            // c".
            prev = m.Index + m.Length;
        }

        if (prev < s.Length)
            runs.Add(new MdRun(s[prev..], MdRunStyle.None, null, null));
        return runs;
    }

    /// <summary>Texto crudo sin marcas.</summary>
    public static string Plain(string text)
        => string.Concat(Parse(text).Select(r => r.Text));

    private static MdRun Build(Match m)
    {
        var groups = m.Groups;
        if (groups[ImageUrl].Success)
        {
            var alt = groups[ImageAlt].Value;
            // An empty alt text falls back to "imagen", so an image run is never empty.
            return new MdRun(alt.Length > 0 ? alt : "imagen",
                MdRunStyle.None, null, groups[ImageUrl].Value);
        }

        if (groups[LinkHref].Success)
            return new MdRun(groups[LinkLabel].Value, MdRunStyle.None,
                groups[LinkHref].Value, null);
        if (groups[Code].Success)
            return new MdRun(groups[Code].Value, MdRunStyle.Code, null, null);
        if (groups[Bold].Success)
            return new MdRun(groups[Bold].Value, MdRunStyle.Bold, null, null);
        if (groups[Strike].Success)
            return new MdRun(groups[Strike].Value, MdRunStyle.Strike, null, null);
        if (groups[Italic].Success)
            return new MdRun(groups[Italic].Value, MdRunStyle.Italic, null, null);

        return new MdRun(m.Value, MdRunStyle.None, null, null);
    }
}
