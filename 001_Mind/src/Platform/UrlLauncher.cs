namespace Mind.Platform;

// CONTRACT (issue 7)
public static class UrlLauncher
{
    public static void Open(string target) => throw new NotImplementedException();
}
