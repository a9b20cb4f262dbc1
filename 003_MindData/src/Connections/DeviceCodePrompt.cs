namespace Mind.Data.Connections;

/// <summary>
/// The code and verification URL the user must visit, plus timing info for the device-code exchange.
/// </summary>
/// <param name="UserCode">Short code the user types into <paramref name="VerificationUrl"/>.</param>
/// <param name="VerificationUrl">Browser URL to open.</param>
/// <param name="DeviceCode">Opaque device code the host polls with.</param>
/// <param name="Interval">Minimum poll interval before retrying token acquisition.</param>
/// <param name="ExpiresAt">Deadline by which the user must complete authorization.</param>
public sealed record DeviceCodePrompt(
    string UserCode,
    string VerificationUrl,
    string DeviceCode,
    TimeSpan Interval,
    DateTimeOffset ExpiresAt);
