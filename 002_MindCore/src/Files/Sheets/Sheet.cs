namespace Mind.Core.Files.Sheets;

/// <summary>Una hoja de cálculo leída: su nombre y sus filas de celdas como texto.</summary>
public sealed class Sheet
{
    private Sheet(string name, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        Name = name;
        Rows = rows;
    }

    public string Name { get; }

    public IReadOnlyList<IReadOnlyList<string>> Rows { get; }

    /// <summary>
    /// Una copia sin las celdas vacías del final de cada fila ni las filas vacías del final; las listas que
    /// llegan no se tocan, porque una misma lista puede estar varias veces.
    /// </summary>
    public static Sheet Trimmed(string name, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var trimmed = new List<IReadOnlyList<string>>(rows.Count);
        foreach (var row in rows)
        {
            var width = row.Count;
            while (width > 0 && row[width - 1].Length == 0) width--;
            trimmed.Add(row.Take(width).ToArray());
        }

        var height = trimmed.Count;
        while (height > 0 && trimmed[height - 1].Count == 0) height--;
        trimmed.RemoveRange(height, trimmed.Count - height);
        return new Sheet(name, trimmed);
    }
}
