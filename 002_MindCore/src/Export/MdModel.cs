namespace Mind.Core.Export;

/// <summary>El estilo de un trozo de texto.</summary>
[Flags]
public enum MdRunStyle
{
    None = 0,
    Bold = 1,
    Italic = 2,
    Strike = 4,
    Code = 8,
}

/// <summary>Un trozo de texto con su estilo, su enlace o la imagen que es.</summary>
public sealed record MdRun(string Text, MdRunStyle Style, string? Href, string? ImageUrl);

/// <summary>Un bloque de un documento Markdown.</summary>
public abstract record MdBlock;

public sealed record MdHeading(int Level, string Text) : MdBlock;

/// <summary>Un párrafo, una entrada por línea.</summary>
public sealed record MdParagraph(IReadOnlyList<string> Lines) : MdBlock;

public sealed record MdQuote(IReadOnlyList<string> Lines) : MdBlock;

/// <summary>Un bloque de código con sus saltos de línea.</summary>
public sealed record MdCode(string Code, string? Language = null) : MdBlock;

public enum MdListKind
{
    Bullet,
    Number,
    Task,
}

public sealed record MdListItem(string Text, bool IsDone = false);

public sealed record MdList(MdListKind Kind, IReadOnlyList<MdListItem> Items) : MdBlock;

/// <summary>Una tabla: la primera fila es la cabecera; nunca está vacía.</summary>
public sealed record MdTable(IReadOnlyList<IReadOnlyList<string>> Rows) : MdBlock;

public sealed record MdRule : MdBlock;
