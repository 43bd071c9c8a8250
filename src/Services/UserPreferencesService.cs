/*
 * Stores the language, theme and removable-drive scan settings as JSON in a primary file with a
 * .bak copy beside it. Every read goes through TryRead, which refuses unknown schema versions and
 * normalizes each field. If the primary can't be read, it is moved aside and the backup is used;
 * if that fails too, defaults are used. Each save reads the current record, changes one setting,
 * then writes the backup and then the primary through temporary-file replacement, all under one
 * per-instance lock.
 */
using System.Text.Json;
using ShortcutRemover.App.Compatibility;

namespace ShortcutRemover.App.Services;

public sealed class UserPreferencesService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;
    private readonly string _backupPath;
    /// <summary>
    /// The lock only orders calls on this instance, not on other instances or processes that use
    /// the same file.
    /// </summary>
    private readonly object _sync = new();

    public UserPreferencesService(string? path = null)
    {
        _path = FrameworkPath.GetFullPath(path ?? FrameworkPath.Combine(Infrastructure.AppPaths.AppDataDirectory, "preferences.json"));
        _backupPath = _path + ".bak";
    }

    public string LoadLanguage() => Load().Language;
    public bool LoadRemovableDriveScanEnabled() => Load().ScanNewRemovableDrives;
    public string LoadTheme() => Load().Theme;
    /// <summary>
    /// Any value other than "dark" in any casing becomes "light", so null and "blue" give "light"
    /// and "DARK" gives "dark".
    /// </summary>
    public static string NormalizeTheme(string? theme) => string.Equals(theme, "dark", StringComparison.OrdinalIgnoreCase) ? "dark" : "light";

    public UserPreferencesSnapshot Load()
    {
        lock (_sync)
        {
            if (TryRead(_path, out var preferences)) return ToSnapshot(preferences!);
            // An existing but unreadable primary is renamed aside so its content survives when the
            // primary is rewritten from the backup. That includes a well-formed file with schema
            // version 4.
            if (FrameworkFile.Exists(_path)) QuarantineCorruptPrimary();
            if (TryRead(_backupPath, out preferences))
            {
                // A readable backup is restored as the primary at the current schema version. The
                // defaults below are returned without writing any file.
                preferences = preferences! with { SchemaVersion = 3 };
                WriteAtomic(_path, JsonSerializer.Serialize(preferences, JsonOptions));
                return ToSnapshot(preferences);
            }
            return new UserPreferencesSnapshot("en", false, 0, "light");
        }
    }

    private static bool TryRead(string path, out UserPreferences? preferences)
    {
        preferences = new UserPreferences(3, "en", false, 0, "light");
        if (!FrameworkFile.Exists(path)) return false;
        try
        {
            var candidate = JsonSerializer.Deserialize<UserPreferences>(FrameworkFile.ReadAllText(path), JsonOptions);
            // Versions other than 1, 2 or 3 are refused, as is JSON that is null. Malformed JSON
            // and read errors land in the catch and also return false.
            if (candidate is null || candidate.SchemaVersion is not (1 or 2 or 3)) return false;
            // The scan fields count only from version 2. A version 1 file with
            // ScanNewRemovableDrives true reads back as false with consent 0, and a negative
            // consent value becomes 0.
            preferences = candidate with
            {
                Language = LocalizationService.NormalizeLanguage(candidate.Language),
                ScanNewRemovableDrives = candidate.SchemaVersion >= 2 && candidate.ScanNewRemovableDrives,
                RemovableDriveScanConsentVersion = candidate.SchemaVersion >= 2 ? FrameworkMath.Max(0, candidate.RemovableDriveScanConsentVersion) : 0,
                Theme = NormalizeTheme(candidate.Theme)
            };
            return true;
        }
        catch { return false; }
    }

    private void QuarantineCorruptPrimary()
    {
        try
        {
            // A UTC timestamp plus a random GUID keeps names unique. If the move fails, the error
            // is swallowed and loading carries on.
            string destination = $"{_path}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
            FrameworkFile.Move(_path, destination);
        }
        catch { }
    }

    public void SaveLanguage(string language)
    {
        lock (_sync)
        {
            var current = LoadUnsafe();
            SaveUnsafe(current with { SchemaVersion = 3, Language = LocalizationService.NormalizeLanguage(language) });
        }
    }

    public void SaveTheme(string theme)
    {
        if (!string.Equals(theme, "dark", StringComparison.OrdinalIgnoreCase) && !string.Equals(theme, "light", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The theme must be dark or light.", nameof(theme));
        lock (_sync)
        {
            var current = LoadUnsafe();
            SaveUnsafe(current with { SchemaVersion = 3, Theme = NormalizeTheme(theme) });
        }
    }

    public void SaveRemovableDriveScanEnabled(bool enabled, bool consentAcknowledged)
    {
        lock (_sync)
        {
            var current = LoadUnsafe();
            // Enabling needs consent given now or stored earlier (1 or more), while disabling
            // never needs it. With stored 0, enabling without acknowledgement throws; with
            // acknowledgement it stores scanning on and consent 1.
            if (enabled && !consentAcknowledged && current.RemovableDriveScanConsentVersion < 1)
                throw new InvalidOperationException("Consent is required before enabling removable-drive insertion scanning.");
            SaveUnsafe(current with
            {
                SchemaVersion = 3,
                ScanNewRemovableDrives = enabled,
                RemovableDriveScanConsentVersion = consentAcknowledged ? FrameworkMath.Max(1, current.RemovableDriveScanConsentVersion) : current.RemovableDriveScanConsentVersion
            });
        }
    }

    private UserPreferences LoadUnsafe()
    {
        if (TryRead(_path, out var preferences)) return preferences!;
        if (FrameworkFile.Exists(_path)) QuarantineCorruptPrimary();
        return TryRead(_backupPath, out preferences) ? preferences! : new UserPreferences(3, "en", false, 0, "light");
    }

    private void SaveUnsafe(UserPreferences preferences)
    {
        FrameworkDirectory.CreateDirectory(FrameworkPath.GetDirectoryName(_path) ?? throw new InvalidDataException("The preferences path has no parent directory."));
        string content = JsonSerializer.Serialize(preferences, JsonOptions);
        // The backup is written first, so if replacing the primary fails, the new content is
        // already in the .bak file that Load falls back to.
        WriteAtomic(_backupPath, content);
        WriteAtomic(_path, content);
    }

    private static UserPreferencesSnapshot ToSnapshot(UserPreferences value)
        => new(value.Language, value.ScanNewRemovableDrives, value.RemovableDriveScanConsentVersion, value.Theme);

    private static void WriteAtomic(string destination, string content)
    {
        string temporary = $"{destination}.{Guid.NewGuid():N}.tmp";
        try
        {
            // CreateNew with a random name never reuses an existing file. WriteThrough and
            // Flush(true) push the bytes to disk before the move replaces the destination, and
            // finally removes the temporary if the move did not happen.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream)) { writer.Write(content); writer.Flush(); stream.Flush(true); }
            FrameworkFile.Move(temporary, destination, true);
        }
        finally { try { if (FrameworkFile.Exists(temporary)) FrameworkFile.Delete(temporary); } catch { } }
    }

    private sealed record UserPreferences(int SchemaVersion, string Language, bool ScanNewRemovableDrives = false, int RemovableDriveScanConsentVersion = 0, string Theme = "light");
}
