using Mind.Core.Settings;

namespace Mind.Core.Persistence;

/// <summary>
/// La carpeta de datos de la app y cada fichero que guarda en ella: <c>MIND_DATA_DIR</c> si está puesta,
/// si no la carpeta local de datos del usuario + <c>Mind</c>.
/// </summary>
public sealed record AppPaths(string DataDirectory)
{
    public const string DataDirectoryVariable = "MIND_DATA_DIR";

    public static AppPaths FromEnvironment() =>
        new(Environment.GetEnvironmentVariable(DataDirectoryVariable) is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mind"));

    /// <summary>El inicio de sesión guardado.</summary>
    public string CredentialsPath => Path.Combine(DataDirectory, "credentials.json");

    public string SettingsPath => Path.Combine(DataDirectory, "settings.json");

    /// <summary>La conversación del panel de IA.</summary>
    public string AiConversationPath => Path.Combine(DataDirectory, "ai-conversation.json");

    /// <summary>Las cuentas y claves de las conexiones.</summary>
    public string ConnectionsPath => Path.Combine(DataDirectory, "connections.json");

    /// <summary>Los ficheros traídos del equipo para convertirlos.</summary>
    public string FilesDirectory => Path.Combine(DataDirectory, "files");

    /// <summary>Los ficheros ya convertidos.</summary>
    public string ConvertedDirectory => Path.Combine(DataDirectory, "converted");

    public string ErrorLogPath => Path.Combine(DataDirectory, "errors.log");

    /// <summary>La base de páginas de un espacio.</summary>
    public string WorkspacePath(WorkspaceInfo workspace) => Path.Combine(DataDirectory, workspace.FileName);
}
