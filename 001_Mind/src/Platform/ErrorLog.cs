namespace Mind.Platform;

// CONTRACT (issue 7)
public static class ErrorLog
{
    /// <summary>The log file; the app sets it from AppPaths.ErrorLogPath.</summary>
    public static string? Path { get; set; }

    public static void Record(string area, Exception ex) => throw new NotImplementedException();

    public static void Record(string area, Exception ex, string context) => throw new NotImplementedException();
}
