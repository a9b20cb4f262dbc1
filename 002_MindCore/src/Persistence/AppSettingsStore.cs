using Mind.Core.Settings;

namespace Mind.Core.Persistence;

// CONTRACT (issue 7): signatures fixed; bodies to be written.
public static class AppSettingsStore
{
    public static AppSettings Load(string path) => throw new NotImplementedException();

    public static void Save(string path, AppSettings settings) => throw new NotImplementedException();
}
