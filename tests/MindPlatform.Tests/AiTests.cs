using System.Net;
using System.Net.Sockets;
using System.Text;
using Mind.Ai;
using Mind.Core.Ai;
using Mind.Core.Editor;
using Mind.Data.Ai;
using Mind.Data.Cloud;
using Mind.Data.Tests;

namespace Mind.Platform.Tests;

/// <summary>The AI panel's jobs through AiPrompts, AiClient and AiReply against the cloud stand-in.</summary>
public sealed class AiTests(StandIn standIn) : IClassFixture<StandIn>
{
    /// <summary>
    /// The page has one # heading, two ## sections, a link, bold text and a list. The split test
    /// expects exactly three pages from it.
    /// </summary>
    private const string Page = "# Viaje a Lisboa\n\nReservar el hotel cerca de [Alfama](https://alfama.pt).\n\n## Presupuesto\n\nUnos 600 euros por persona.\n\n## Comidas\n\n- Probar los pasteles de **Belém**.\n- Cenar en el Bairro Alto.";

    /// <summary>A client as the app joins it, for a fresh account (signed in unless told), with the own key given.</summary>
    private async Task<(AiClient Client, SupabaseSyncRemote Remote)> ClientAsync(Func<string?>? ownKey = null, bool signedIn = true)
    {
        // A random email gives a fresh account on each call, so quota counts do not carry over
        // between tests that share the fixture.
        var sessions = standIn.Sessions(signedIn ? await standIn.SignInAsync($"{Guid.NewGuid():N}@mind.test") : null);
        var remote = new SupabaseSyncRemote(standIn.Http, standIn.Config, sessions);
        // By default the own key is always null, so calls go through the cloud.
        return (new AiClient(standIn.Http, standIn.Url, standIn.Url, sessions, remote, ownKey ?? (() => null)), remote);
    }

    private static async Task<string> AskAsync(AiClient client, AiRequest request, bool cloudOnly = false)
    {
        var text = new StringBuilder();
        await foreach (var piece in client.StreamAsync(request.System, request.Turns, cloudOnly)) text.Append(piece);
        return text.ToString();
    }

    [Fact]
    public async Task RewriteTask_SendsThePageAsMarkdown_GivesANoteThatReplacesIt_AndATitleOnlyWhenTheTaskSendsIt()
    {
        var (client, _) = await ClientAsync();
        // Converts the Markdown page into blocks and plain text so the round trip can be compared.
        var (json, text) = NoteContent.Apply("[]", "", Page, NoteApplyMode.Replace);

        var improved = AiReply.Parse(await AskAsync(client, AiPrompts.ForTask(AiTasks.Improve, "lisboa", NoteContent.Markdown(json))));
        Assert.Equal(Page, improved.Note);
        // The note equals the current page, so applying it must leave both the blocks and the text
        // unchanged.
        Assert.Equal((json, text), NoteContent.Apply(json, text, improved.Note!, NoteApplyMode.Replace));
        Assert.False(string.IsNullOrWhiteSpace(improved.Title));
        // Tags must not reach the text shown in the chat.
        Assert.DoesNotContain("<", improved.Chat);

        var shortened = AiReply.Parse(await AskAsync(client, AiPrompts.ForTask(AiTasks.Shorten, "lisboa", Page)));
        Assert.Equal(Page, shortened.Note);
        // Shorten does not ask for a title, so none is parsed.
        Assert.Null(shortened.Title);
    }

    [Fact]
    public async Task SplitTask_GivesNewPagesWithTheirTitlesAndContents()
    {
        var (client, _) = await ClientAsync();

        var reply = AiReply.Parse(await AskAsync(client, AiPrompts.ForTask(AiTasks.Split, "lisboa", Page)));

        Assert.Null(reply.Note);
        // Pages follow the top heading and the two ## sections; each page's content is its section
        // body.
        Assert.Equal(["Viaje a Lisboa", "Presupuesto", "Comidas"], reply.Pages.Select(p => p.Title));
        Assert.Equal("Unos 600 euros por persona.", reply.Pages[1].Content);
        Assert.DoesNotContain("pagina_nueva", reply.Chat);
    }

    [Fact]
    public async Task ChatMessage_StreamsItsReplyInPieces_AndCancellingStopsIt()
    {
        var (client, _) = await ClientAsync();
        var request = AiPrompts.ForChat([new AiTurn(AiTurn.User, "hola"), new AiTurn(AiTurn.Assistant, "hola, dime")],
            "cuéntame algo de los tranvías de Lisboa");
        // Two history turns plus the new message.
        Assert.Equal(3, request.Turns.Count);

        var pieces = new List<string>();
        await foreach (var piece in client.StreamAsync(request.System, request.Turns, false)) pieces.Add(piece);
        // More than one piece proves the reply was streamed rather than sent in one block.
        Assert.True(pieces.Count > 1);
        Assert.Contains("tranvías", string.Concat(pieces));

        using var stop = new CancellationTokenSource();
        var got = new List<string>();
        // Cancelling after the first piece must stop the stream at the next step. ThrowsAny also
        // accepts TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
        {
            await foreach (var piece in client.StreamAsync(request.System, request.Turns, false, stop.Token))
            {
                got.Add(piece);
                stop.Cancel();
            }
        });
        Assert.Single(got);
    }

    [Fact]
    public async Task CloudReply_RaisesTheQuota()
    {
        var (client, _) = await ClientAsync();
        var before = (await client.GetQuotaAsync()).Used;

        await AskAsync(client, AiPrompts.ForChat([], "una pregunta corta"));

        Assert.True((await client.GetQuotaAsync()).Used > before);
    }

    [Fact]
    public async Task StoredClaudeKey_IsUsedAndTheQuotaStaysTheSame_ButNotForCloudOnlyCalls()
    {
        standIn.Cloud.ModelKey = "sk-propia";
        var store = new ConnectionStore(Path.Combine(Directory.CreateTempSubdirectory("mind-ai").FullName, "connections.json"));
        await store.UpdateAsync(new ConnectionCredential { ServiceId = Mind.Core.Connections.ConnectionCatalog.Claude.Id, ApiKey = "sk-propia" });
        var (client, _) = await ClientAsync(store.ClaudeKey);
        var before = (await client.GetQuotaAsync()).Used;

        Assert.Contains("hola de nuevo", await AskAsync(client, AiPrompts.ForChat([], "hola de nuevo")));
        // Replies made with the own key must not count against the cloud quota. A cloudOnly call
        // always does.
        Assert.Equal(before, (await client.GetQuotaAsync()).Used);

        await AskAsync(client, AiPrompts.ForChat([], "hola de nuevo"), cloudOnly: true);
        Assert.True((await client.GetQuotaAsync()).Used > before);
    }

    [Fact]
    public async Task RefusedOrFailedCalls_BecomeAiExceptionsThePanelCanShow()
    {
        standIn.Cloud.ModelKey = "sk-propia";
        var (client, remote) = await ClientAsync();
        await client.CheckKeyAsync("sk-propia");
        Assert.Contains("clave", (await Assert.ThrowsAsync<AiException>(() => client.CheckKeyAsync("sk-otra"))).Message);

        // Recording exactly the monthly limit uses up the quota.
        await remote.RecordAiTokensAsync(standIn.Cloud.MonthlyAiLimit);
        Assert.Contains("cupo", (await Assert.ThrowsAsync<AiException>(() => AskAsync(client, AiPrompts.ForChat([], "hola")))).Message);

        var (signedOut, _) = await ClientAsync(signedIn: false);
        Assert.Contains("Inicia sesión", (await Assert.ThrowsAsync<AiException>(() => AskAsync(signedOut, AiPrompts.ForChat([], "hola")))).Message);

        // Binding to port 0 and then stopping leaves a known port with nothing listening, so
        // connecting fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        listener.Stop();
        var offline = new AiClient(standIn.Http, closed, closed, standIn.Sessions(null), remote, () => "sk-propia");
        Assert.Contains("conectar", (await Assert.ThrowsAsync<AiException>(() => AskAsync(offline, AiPrompts.ForChat([], "hola")))).Message);
    }

    [Fact]
    public void ReplyWithNoTags_StaysPlainChatText_AndTagsAreTakenOutOfWhatIsShown()
    {
        // Without tags, the whole text is chat and nothing else is filled in.
        var plain = AiReply.Parse("Claro: el tranvía 28 cruza Alfama.\n\nNada más.");
        Assert.Equal("Claro: el tranvía 28 cruza Alfama.\n\nNada más.", plain.Chat);
        Assert.Null(plain.Note);
        Assert.Null(plain.Title);
        Assert.Empty(plain.Pages);

        var tagged = "Hecho.\n<titulo>Lisboa</titulo>\n<nota>\nTexto nuevo\n</nota>\n\n<pagina_nueva titulo=\"Plan\">contenido</pagina_nueva>";
        Assert.Equal("Hecho.", AiReply.Parse(tagged).Chat);
        // Render keeps the content of every tag, and the titulo attribute becomes its own line.
        Assert.Equal("Hecho.\nLisboa\n\nTexto nuevo\n\nPlan\ncontenido", AiReply.Render(tagged));
    }

    [Fact]
    public async Task Conversation_SavedAndLoadedAgain()
    {
        // The datos folder does not exist yet: Load must give an empty list, and SaveAsync must
        // create the folder.
        var path = Path.Combine(Directory.CreateTempSubdirectory("mind-ai").FullName, "datos", "ai-conversation.json");
        Assert.Empty(new AiConversation(path).Load());
        // The guillemets and the tag check that the text is saved verbatim.
        AiTurn[] turns = [new(AiTurn.User, "hola"), new(AiTurn.Assistant, "«listo»\n<nota>\n# Hola\n</nota>")];

        await new AiConversation(path).SaveAsync(turns);

        Assert.Equal(turns, new AiConversation(path).Load());
    }
}
