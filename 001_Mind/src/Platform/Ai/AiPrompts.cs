using Mind.Core.Ai;
using Mind.Data.Ai;

namespace Mind.Ai;

// CONTRACT (issue 8)
public sealed record AiRequest(string System, IReadOnlyList<AiTurn> Turns);

public static class AiPrompts
{
    public static AiRequest ForTask(AiTask task, string pageTitle, string pageMarkdown) => throw new NotImplementedException();

    public static AiRequest ForChat(IReadOnlyList<AiTurn> history, string message) => throw new NotImplementedException();
}
