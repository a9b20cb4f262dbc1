namespace Mind.Core.Pages;

/// <summary>
/// Claves ordenables para colocar una página entre dos que ya existen.
/// </summary>
/// <remarks>
/// Cada página guarda la suya, de modo que mover una por el árbol consiste en
/// calcular un texto que va entre el del vecino de arriba y el de abajo, en vez
/// de renumerar a todos los hermanos y de añadir una columna de posición propia.
/// Renumerar es lo que obliga a tocar filas que no se han movido.
/// </remarks>
public static class SortKeys
{
    // Treinta y seis cifras: los diez dígitos y las veintiséis letras.
    private const string Digits = "0123456789abcdefghijklmnopqrstuvwxyz";

    /// <summary>
    /// Devuelve una clave que está, ordenando en ordinal, entre
    /// <paramref name="before"/> y <paramref name="after"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// La comparación es ordinal y no cultural, la misma con la que el árbol
    /// ordena las claves.
    /// </para>
    /// <para>
    /// La clave crece un dígito cada vez que se parte por la mitad, así que no
    /// hay límite teórico.
    /// </para>
    /// </remarks>
    public static string Between(string? before, string? after)
    {
        var low = before ?? string.Empty;

        // Equal bounds are rejected too, since no key fits strictly between a key and itself.
        if (after is not null && string.CompareOrdinal(low, after) >= 0)
        {
            throw new ArgumentException($"'{before}' debe ir antes que '{after}'.");
        }

        var result = new System.Text.StringBuilder();
        string? high = after;
        var index = 0;

        while (true)
        {
            // A missing digit on the low side counts as 0 and a missing or absent high bound
            // counts as 36, one past "z". Example: Between(null, null) gives digit (0+36)/2 = 18,
            // "i".
            var lowDigit = index < low.Length ? DigitAt(low, index) : 0;
            var highDigit = high is null
                ? Digits.Length
                : index < high.Length ? DigitAt(high, index) : Digits.Length;

            // A gap of at least two leaves room for a middle digit. Example: "a" and "c" are 10
            // and 12, giving "b".
            if (highDigit - lowDigit > 1)
            {
                result.Append(Digits[(lowDigit + highDigit) / 2]);
                return result.ToString();
            }

            // With no room, the low digit is kept and the search moves one position deeper.
            // Example: "a" and "b" give "a" then (0+36)/2 = 18, so "ai".
            result.Append(Digits[lowDigit]);

            // Si los dos dígitos son contiguos, todo lo que siga ya queda por
            // debajo de la cota superior, que deja de limitar.
            if (highDigit - lowDigit == 1)
            {
                high = null;
            }

            index++;
        }
    }

    /// <summary>
    /// Only the 36 characters in Digits are allowed; uppercase or any other character throws.
    /// </summary>
    private static int DigitAt(string key, int index)
    {
        var digit = Digits.IndexOf(key[index]);
        return digit < 0
            ? throw new ArgumentException($"Clave de orden no válida: '{key}'.")
            : digit;
    }
}
