namespace Mind.Core.Ai;

/// <summary>Qué hace la IA con la página: la reescribe entera o añade después de ella.</summary>
public enum AiTaskScope
{
    Rewrite,
    Add,
}

/// <summary>
/// Un trabajo de la IA: las instrucciones de sistema, la petición del usuario y si la página manda su título
/// (y la IA puede proponer otro).
/// </summary>
public sealed record AiTask(
    string Id,
    string Label,
    string Description,
    string Instructions,
    string Request,
    AiTaskScope Scope,
    bool IncludeTitle);
