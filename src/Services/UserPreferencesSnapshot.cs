namespace ShortcutRemover.App.Services;

/// <summary>
/// Non-secret UI preferences.
/// </summary>
public sealed record UserPreferencesSnapshot(
    string Language,
    bool ScanNewRemovableDrives,
    int RemovableDriveScanConsentVersion,
    string Theme = "light");
