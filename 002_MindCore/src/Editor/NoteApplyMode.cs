namespace Mind.Core.Editor;

/// <summary>Cómo entra en la nota un texto que llega de fuera (la IA): al final o en lugar de todo.</summary>
public enum NoteApplyMode
{
    Append,
    Replace,
}
