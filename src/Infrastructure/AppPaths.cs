/*
 * Resolves the application's data folder under local application data, or under an override root
 * when one is set, and the named subfolders beneath it. Each directory is created when its path is
 * read.
 */
using ShortcutRemover.App.Compatibility;

namespace ShortcutRemover.App.Infrastructure;

public static class AppPaths
{
    private static string? _overrideRoot;
    private static string? _appDataDirectory;

    public static string AppDataDirectory
    {
        get
        {
            // The root is computed and created once, then served from this cache on later reads.
            var cached = _appDataDirectory;
            if (cached is not null)
                return cached;

            var root = _overrideRoot ?? FrameworkPath.Combine(
                FrameworkEnvironment.GetFolderPath(FrameworkEnvironment.SpecialFolder.LocalApplicationData),
                "Shortcut Remover");
            cached = EnsureDirectory(root);

            _appDataDirectory = cached;

            return cached;
        }
    }

    /// <summary>
    /// Unlike the root, subfolder properties call CreateDirectory on every read: nothing happens if
    /// the folder exists, and it is recreated if deleted. ScheduleFile only builds a path and
    /// creates no file.
    /// </summary>
    public static string QuarantineDirectory => EnsureDirectory(
        FrameworkPath.Combine(AppDataDirectory, "Quarantine"));

    public static string HistoryDirectory => EnsureDirectory(
        FrameworkPath.Combine(AppDataDirectory, "History"));

    public static string ScheduleFile => FrameworkPath.Combine(AppDataDirectory, "scan-schedules.json");

    public static string LogsDirectory => EnsureDirectory(
        FrameworkPath.Combine(AppDataDirectory, "Logs"));

    public static string AttributeJournalDirectory => EnsureDirectory(
        FrameworkPath.Combine(AppDataDirectory, "AttributeJournals"));

    public static string ThreatRulesDirectory => EnsureDirectory(
        FrameworkPath.Combine(AppDataDirectory, "ThreatRules"));

    private static string EnsureDirectory(string path)
    {
        FrameworkDirectory.CreateDirectory(path);

        return path;
    }
}
