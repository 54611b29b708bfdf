/*
 * Loads and saves AppSettings as a single JSON file, settings.json under the app root when built
 * by ForPaths, with all access on this instance serialised by one lock.
 */
using TORBETEC.Core.Json;

namespace TORBETEC.Core.Settings;

public sealed class AppSettingsStore
{
    private readonly Lock _gate = new();

    public string FilePath { get; }

    public AppSettingsStore(string filePath) => FilePath = filePath;

    public AppSettings Load()
    {
        lock (_gate)
        {
            return JsonFileStore.Read(FilePath, new AppSettings());
        }
    }

    public AppSettings Update(Func<AppSettings, AppSettings> change)
    {
        lock (_gate)
        {
            // Read, change and write all happen inside one lock, so concurrent Update calls on the
            // same store apply in turn and none overwrites another's change.
            var next = change(JsonFileStore.Read(FilePath, new AppSettings()));
            JsonFileStore.Write(FilePath, next);
            return next;
        }
    }

    public static AppSettingsStore ForPaths(AppPaths paths) =>
        new(Path.Combine(paths.Root, "settings.json"));
}
