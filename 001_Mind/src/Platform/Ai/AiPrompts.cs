using Mind.Core.Ai;
using Mind.Data.Ai;

namespace Mind.Ai;

/// <summary>Lo que se manda al modelo: el texto de sistema y los turnos de la conversación.</summary>
public sealed record AiRequest(string System, IReadOnlyList<AiTurn> Turns);

/// <summary>Arma las peticiones a la IA: una tarea sobre la página abierta, o un mensaje del chat.</summary>
public static class AiPrompts
{
    /// <summary>
    /// Va delante de todo texto de sistema: ninguna tarea explica &lt;nota&gt;, que es lo que AiReply lee para
    /// escribir en la página. &lt;titulo&gt; y &lt;pagina_nueva&gt; los piden las propias tareas que los usan.
    /// </summary>
    public const string Rules =
        "Eres la IA de Mind, una app de notas en Markdown. Responde en el idioma de la persona.\n" +
        "Lo que haya que escribir en la página va entre <nota> y </nota>, en Markdown; lo que le digas a la persona va fuera, corto.";

    /// <summary>
    /// Las instrucciones de la tarea como sistema; en el turno del usuario, su petición, el título de la página si la
    /// tarea lo manda (IncludeTitle) y la página en Markdown entre &lt;pagina&gt; y &lt;/pagina&gt;.
    /// </summary>
    public static AiRequest ForTask(AiTask task, string pageTitle, string pageMarkdown)
    {
        string title = task.IncludeTitle ? $"Título de la página: {pageTitle}\n\n" : "";
        return new AiRequest(Rules + "\n\n" + task.Instructions,
            [new AiTurn(AiTurn.User, $"{task.Request}\n\n{title}<pagina>\n{pageMarkdown}\n</pagina>")]);
    }

    /// <summary>Un mensaje libre: la conversación hasta ahora y, al final, el mensaje.</summary>
    public static AiRequest ForChat(IReadOnlyList<AiTurn> history, string message) =>
        new(Rules, [.. history, new AiTurn(AiTurn.User, message)]);
}
