namespace Mind.Data.Connections;

/// <summary>
/// Thrown when establishing or maintaining a connection fails.
/// </summary>
public sealed class ConnectionException : Exception
{
    /// <summary>Creates an exception wrapping <paramref name="message"/> and optional inner cause.</summary>
    public ConnectionException(string message, Exception? inner = null) : base(message, inner) { }
}
