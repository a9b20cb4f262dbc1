using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Mind.Data.Cloud;

/// <summary>Habla con el servidor de cuentas de la Nube: renovar el acceso y cerrar la sesión.</summary>
/// <param name="http">Cliente HTTP.</param>
/// <param name="config">Dirección y clave pública de la Nube.</param>
/// <param name="clock">Reloj desde el que se cuenta la caducidad del acceso.</param>
public sealed class SupabaseAuthClient(HttpClient http, SupabaseConfig config, TimeProvider clock)
{
    /// <summary>Un acceso nuevo a partir de la clave de renovación; el servidor la cambia por otra.</summary>
    public async Task<AuthSession> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "auth/v1/token?grant_type=refresh_token", null,
            JsonContent.Create(new { refresh_token = refreshToken }), ct);
        TokenResponse? token;
        try
        {
            token = await response.Content.ReadFromJsonAsync<TokenResponse>(ct);
        }
        catch (System.Text.Json.JsonException)
        {
            token = null;
        }

        if (!response.IsSuccessStatusCode || token?.AccessToken is not { Length: > 0 } || token.User is null)
            throw new CloudException(token?.ErrorDescription ?? token?.Message ?? "No se pudo renovar la sesión.", (int)response.StatusCode);

        return new AuthSession(token.AccessToken, token.RefreshToken ?? refreshToken,
            clock.GetUtcNow().AddSeconds(token.ExpiresIn), token.User.Id, token.User.Email ?? string.Empty,
            token.User.Metadata?.FullName ?? token.User.Metadata?.Name);
    }

    /// <summary>Cierra la sesión en el servidor; un acceso que ya no vale cuenta como cerrado.</summary>
    public async Task SignOutAsync(string accessToken, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "auth/v1/logout", accessToken, null, ct);
        if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
            throw new CloudException($"No se pudo cerrar la sesión en la Nube ({(int)response.StatusCode}).", (int)response.StatusCode);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string relativeUrl, string? accessToken,
        HttpContent? content, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(config.Url, relativeUrl)) { Content = content };
        request.Headers.Add("apikey", config.PublishableKey);
        if (accessToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        try
        {
            return await http.SendAsync(request, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // A server that never answers ends in the client's timeout, which is no cancellation by the caller.
            throw new CloudException("Sin conexión con la Nube.", null, ex);
        }
    }

    private sealed record TokenResponse(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn,
        [property: JsonPropertyName("user")] UserResponse? User,
        [property: JsonPropertyName("error_description")] string? ErrorDescription,
        [property: JsonPropertyName("msg")] string? Message);

    private sealed record UserResponse(
        [property: JsonPropertyName("id")] Guid Id,
        [property: JsonPropertyName("email")] string? Email,
        [property: JsonPropertyName("user_metadata")] MetadataResponse? Metadata);

    private sealed record MetadataResponse(
        [property: JsonPropertyName("full_name")] string? FullName,
        [property: JsonPropertyName("name")] string? Name);
}
