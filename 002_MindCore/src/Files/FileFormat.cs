namespace Mind.Core.Files;

/// <summary>De qué clase es un fichero.</summary>
public enum FileGroup
{
    Imagen,
    Documento,
    Hoja,
    Audio,
    Video,
}

/// <summary>Un formato de fichero: su extensión en minúsculas y sin punto, y su nombre.</summary>
public sealed record FileFormat(string Extension, string Label, FileGroup Group);

/// <summary>Un documento leído: su título y su cuerpo en Markdown, sin el encabezado del título.</summary>
public sealed record MarkdownDocument(string Title, string Markdown);
