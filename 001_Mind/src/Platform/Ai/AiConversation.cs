using Mind.Data.Ai;

namespace Mind.Ai;

// CONTRACT (issue 8)
public sealed class AiConversation(string path)
{
    public IReadOnlyList<AiTurn> Load() => throw new NotImplementedException();

    public Task SaveAsync(IReadOnlyList<AiTurn> turns, CancellationToken ct = default) => throw new NotImplementedException();
}
