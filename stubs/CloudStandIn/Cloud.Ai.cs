// Stand-in for the model service behind the site's /api/ai and for the provider's own-key Messages API (/v1/messages):
// no model is run. The answer is built from the request: a task's page comes back inside <nota> (with a <titulo> from
// the page when the task sends the title), or one <pagina_nueva> per "#" heading when the task asks to split; a chat
// message is answered with its own words. It streams as server-sent events and counts tokens as words.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CloudStandIn;

public sealed partial class Cloud
{
    /// <summary>The one own key /v1/messages accepts (--modelkey); with none set, every key is refused.</summary>
    public string? ModelKey { get; set; }

    partial void MapAi(WebApplication app)
    {
        app.MapPost("/api/ai", (Delegate)SiteAi);
        app.MapPost("/v1/messages", (Delegate)Messages);
    }

    /// <summary>The site's AI: the signed-in session's bearer token, refused once the month's quota is spent.</summary>
    private async Task<IResult> SiteAi(HttpContext context)
    {
        lock (_gate)
        {
            if (CurrentUser(context) is not { } user) return Unauthorized();
            if (_aiUsed.GetValueOrDefault(user.Id) >= MonthlyAiLimit)
                return Results.Json(new JsonObject { ["message"] = "Se acabó el cupo de IA de este mes." }, statusCode: 429);
        }
        await Answer(context);
        return Results.Empty;
    }

    private async Task<IResult> Messages(HttpContext context)
    {
        if (ModelKey is null || context.Request.Headers["x-api-key"] != ModelKey)
            return Results.Json(new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = "authentication_error", ["message"] = "invalid x-api-key" } }, statusCode: 401);
        await Answer(context);
        return Results.Empty;
    }

    private static async Task Answer(HttpContext context)
    {
        var body = await ReadJson(context) as JsonObject ?? [];
        var system = (string?)body["system"] ?? string.Empty;
        var turns = (body["messages"] as JsonArray ?? []).Select(m => (string?)m?["content"] ?? string.Empty).ToList();
        var pieces = Regex.Matches(Reply(system, turns.LastOrDefault() ?? string.Empty), @"\s*\S+\s*").Select(m => m.Value)
            .Take((int?)body["max_tokens"] ?? int.MaxValue).ToList();

        context.Response.ContentType = "text/event-stream";
        await Event(context, new JsonObject { ["type"] = "message_start", ["message"] = new JsonObject { ["usage"] = new JsonObject { ["input_tokens"] = Words(system) + turns.Sum(Words) } } });
        foreach (var piece in pieces)
            await Event(context, new JsonObject { ["type"] = "content_block_delta", ["index"] = 0, ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = piece } });
        await Event(context, new JsonObject { ["type"] = "message_delta", ["usage"] = new JsonObject { ["output_tokens"] = pieces.Count } });
        await Event(context, new JsonObject { ["type"] = "message_stop" });
    }

    /// <summary>A task's user turn carries its request, maybe "Título de la página: …", and the page inside &lt;pagina&gt;.</summary>
    private static string Reply(string system, string message)
    {
        var page = Regex.Match(message, @"<pagina>\n?(.*?)\n?</pagina>", RegexOptions.Singleline);
        if (!page.Success) return message;
        var request = message.Split("\n\n")[0];
        var lines = page.Groups[1].Value.Split('\n');
        var reply = new StringBuilder(request).Append("\n\n");
        if (system.Contains("<pagina_nueva", StringComparison.Ordinal))
        {
            var parts = new List<(string Title, StringBuilder Text)>();
            foreach (var line in lines)
                if (line.StartsWith('#')) parts.Add((line.TrimStart('#', ' '), new StringBuilder()));
                else if (parts.Count > 0) parts[^1].Text.AppendLine(line);
            foreach (var (title, text) in parts)
                reply.Append($"<pagina_nueva titulo=\"{title}\">\n{text.ToString().Trim()}\n</pagina_nueva>\n");
            return reply.ToString();
        }
        if (message.Contains("\nTítulo de la página: ", StringComparison.Ordinal))
            reply.Append($"<titulo>{lines.Select(l => l.TrimStart('#', ' ').Trim()).FirstOrDefault(l => l.Length > 0)}</titulo>\n");
        return reply.Append($"<nota>\n{page.Groups[1].Value}\n</nota>").ToString();
    }

    private static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    private static async Task Event(HttpContext context, JsonObject data)
    {
        await context.Response.WriteAsync($"event: {data["type"]}\ndata: {data.ToJsonString()}\n\n", context.RequestAborted);
        await context.Response.Body.FlushAsync(context.RequestAborted);
    }
}
