using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Mind.Core.Text;

/// <summary>
/// Búsqueda sin tildes ni mayúsculas: la consulta se parte en palabras y un texto casa cuando las lleva todas.
/// </summary>
public static partial class SearchText
{
    /// <summary>Las palabras de la consulta, ya normalizadas; ninguna si está en blanco o solo trae separadores.</summary>
    public static IReadOnlyList<string> Words(string query)
        => Separators().Split(Normalize(query ?? string.Empty))
            .Where(word => word.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>El texto en minúsculas y sin acentos, la forma en la que salen las palabras de la consulta.</summary>
    public static string Normalize(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var c in (text ?? string.Empty).Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                builder.Append(char.ToLowerInvariant(c));
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Si el texto normalizado contiene todas las palabras.</summary>
    public static bool Matches(string normalizedText, IReadOnlyList<string> words)
        => words.All(word => normalizedText.Contains(word, StringComparison.Ordinal));

    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial Regex Separators();
}
