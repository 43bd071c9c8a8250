/*
 * One-way WPF value converters that turn model values into brushes and localized text for
 * bindings. Each Convert matches the incoming value by type, enum value or exact text and looks up
 * a resource key through LocalizationService.Get. Otherwise it falls back to the value's own
 * string or a fixed default. Every ConvertBack throws NotSupportedException, so these converters
 * serve only source-to-target bindings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using ShortcutRemover.App.Models;
using ShortcutRemover.App.Services;

namespace ShortcutRemover.App.Infrastructure;

public sealed class SeverityToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Each severity except Information gets its own fixed color. Information, and any value
        // that is not a FindingSeverity (including null), share the same slate gray. A new brush
        // is created on every call.
        Color color = value is FindingSeverity severity
            ? severity switch
            {
                FindingSeverity.Critical => Color.FromRgb(0xCB, 0x2D, 0x4B),
                FindingSeverity.High => Color.FromRgb(0xE5, 0x5B, 0x2D),
                FindingSeverity.Medium => Color.FromRgb(0xCD, 0x8B, 0x10),
                FindingSeverity.Low => Color.FromRgb(0x30, 0x70, 0xC0),
                _ => Color.FromRgb(0x68, 0x74, 0x85)
            }
            : Color.FromRgb(0x68, 0x74, 0x85);

        return new SolidColorBrush(color);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public sealed class SecurityEnumTextConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The switch matches on runtime type and value, so one converter serves severities,
        // finding kinds and recommended actions. A value of another enum or an unlisted member
        // falls through to its ToString, and null becomes an empty string.
        return value switch
        {
            FindingSeverity.Information => LocalizationService.Get("SeverityInformation"),
            FindingSeverity.Low => LocalizationService.Get("SeverityLow"),
            FindingSeverity.Medium => LocalizationService.Get("SeverityMedium"),
            FindingSeverity.High => LocalizationService.Get("SeverityHigh"),
            FindingSeverity.Critical => LocalizationService.Get("SeverityCritical"),
            FindingKind.MaliciousShortcut => LocalizationService.Get("KindMaliciousShortcut"),
            FindingKind.SuspiciousPayload => LocalizationService.Get("KindSuspiciousPayload"),
            FindingKind.AutorunEntry => LocalizationService.Get("KindAutorunEntry"),
            FindingKind.HiddenUserData => LocalizationService.Get("KindHiddenUserData"),
            FindingKind.SuspiciousHiddenFile => LocalizationService.Get("KindSuspiciousHiddenFile"),
            FindingKind.BrokenShortcut => LocalizationService.Get("KindBrokenShortcut"),
            RecommendedAction.Review => LocalizationService.Get("ActionReview"),
            RecommendedAction.Quarantine => LocalizationService.Get("ActionQuarantine"),
            RecommendedAction.RestoreAttributes => LocalizationService.Get("ActionRestoreAttributes"),
            _ => value?.ToString() ?? string.Empty
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public sealed class FileSizeConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed long is read. An int, any other type, or null becomes 0 and shows as "0 B".
        long bytes = value as long? ?? 0;

        // Thresholds are binary and results carry one decimal: 1536 bytes gives 1536/1024 = 1.5,
        // shown as "1.5 KB", and 1048576 bytes moves to the MB branch as "1.0 MB". Interpolation
        // formats the number in the current culture, not the culture argument.
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:0.0} KB";
        }

        // There is no unit above GB, so 5 TB, i.e. 5·1024⁴ bytes, shows as "5120.0 GB".
        if (bytes < 1024L * 1024 * 1024)
        {
            return $"{bytes / 1048576.0:0.0} MB";
        }

        return $"{bytes / 1073741824.0:0.0} GB";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public sealed class DetectionReasonConverter : IValueConverter
{
    private static readonly IReadOnlyDictionary<string, string> Keys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Broken shortcut"] = "ReasonBrokenShortcut",
            ["Likely shortcut-virus launcher"] = "ReasonLikelyLauncher",
            ["Suspicious shortcut launcher"] = "ReasonSuspiciousLauncher",
            ["Payload launched by suspicious shortcut"] = "ReasonShortcutPayload",
            ["User data hidden by shortcut-virus pattern"] = "ReasonHiddenUserData",
            ["Autorun command uses a suspicious launcher or hidden payload"] = "ReasonAutorunSuspicious",
            ["Autorun launch command requires review"] = "ReasonAutorunReview",
            ["Payload launched by autorun entry"] = "ReasonAutorunPayload",
            ["Hidden executable or script requires review"] = "ReasonHiddenExecutable",
            ["@RecoveryRequired"] = "StateRecoveryRequired"
        };

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var reason = value?.ToString() ?? string.Empty;

        // Unmapped reasons, including the empty text produced from null, are shown unchanged.
        return Keys.TryGetValue(reason, out var key)
            ? LocalizationService.Get(key)
            : reason;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public sealed class QuarantineStateConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // State names are compared case-insensitively, so "restored" and "Restored" both map to
        // StateRestored.
        var state = value?.ToString() ?? string.Empty;

        if (string.Equals(
                state,
                "Restored",
                StringComparison.OrdinalIgnoreCase))
            return LocalizationService.Get("StateRestored");

        if (string.Equals(
                state,
                "Quarantined",
                StringComparison.OrdinalIgnoreCase))
            return LocalizationService.Get("StateQuarantined");

        if (string.Equals(
                state,
                "Deleted",
                StringComparison.OrdinalIgnoreCase))
            return LocalizationService.Get("StateDeleted");

        if (string.Equals(
                state,
                "Restoring",
                StringComparison.OrdinalIgnoreCase))
            return LocalizationService.Get("StateRestoring");

        if (string.Equals(
                state,
                "OriginalPresent",
                StringComparison.OrdinalIgnoreCase))
            return LocalizationService.Get("StateOriginalPresent");

        if (string.Equals(
                state,
                "Damaged",
                StringComparison.OrdinalIgnoreCase))
            return LocalizationService.Get("StateDamaged");

        // Any other text, including an empty string from null, is shown as requiring recovery
        // rather than as raw text.
        return LocalizationService.Get("StateRecoveryRequired");
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public sealed class LocalizedDateTimeConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // "g" is the short date plus short time pattern of CultureInfo.CurrentCulture; the culture
        // argument passed in is not used. A DateTimeOffset is formatted in its own offset without
        // conversion to local time.
        return value switch
        {
            DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("g", CultureInfo.CurrentCulture),
            DateTime dateTime => dateTime.ToString("g", CultureInfo.CurrentCulture),
            _ => value?.ToString() ?? string.Empty
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public sealed class QuarantineOriginalPathConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Three @-prefixed marker strings are replaced with localized recovery messages. Every
        // other string, such as a real original path, passes through unchanged, and null becomes
        // empty.
        return (value?.ToString() ?? string.Empty) switch
        {
            "@RecoveryDamagedMetadata" =>
                LocalizationService.Get("RecoveryDamagedMetadata"),
            "@RecoveryDamagedItem" =>
                LocalizationService.Get("RecoveryDamagedItem"),
            "@RecoveryIntegrityKeyUnavailable" =>
                LocalizationService.Get("RecoveryIntegrityKeyUnavailable"),
            var path => path
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public sealed class ScheduleTextConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Serves frequency, weekday and scan-depth bindings from one switch by matching the
        // runtime enum value. Unlisted values show their ToString.
        return value switch
        {
            ScanScheduleFrequency.Daily => LocalizationService.Get("ScheduleDaily"),
            ScanScheduleFrequency.Weekly => LocalizationService.Get("ScheduleWeekly"),
            DayOfWeek.Monday => LocalizationService.Get("DayMonday"),
            DayOfWeek.Tuesday => LocalizationService.Get("DayTuesday"),
            DayOfWeek.Wednesday => LocalizationService.Get("DayWednesday"),
            DayOfWeek.Thursday => LocalizationService.Get("DayThursday"),
            DayOfWeek.Friday => LocalizationService.Get("DayFriday"),
            DayOfWeek.Saturday => LocalizationService.Get("DaySaturday"),
            DayOfWeek.Sunday => LocalizationService.Get("DaySunday"),
            ScanDepth.Quick => LocalizationService.Get("QuickScan"),
            ScanDepth.Deep => LocalizationService.Get("DeepScan"),
            _ => value?.ToString() ?? string.Empty
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
