/*
 * Keeps one language's string dictionary merged into the WPF application resources, along with a
 * snapshot of its string keys for lookup. SetLanguage swaps that dictionary, rebuilds the snapshot
 * under a lock, then sets the thread cultures. Get reads the snapshot and falls back to resource
 * lookup, and Format fills the result using the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using ShortcutRemover.App.Compatibility;

namespace ShortcutRemover.App.Services;

public static class LocalizationService
{
    private static readonly HashSet<string> SupportedLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        "en", "zh-CN", "es", "pt-BR", "hi-IN", "ar", "id-ID", "fr", "de", "ja-JP"
    };

    private static readonly object Sync = new();
    private static IReadOnlyDictionary<string, string> _strings = new Dictionary<string, string>();
    public static string CurrentLanguage { get; private set; } = "en";

    public static string NormalizeLanguage(string languageCode)
    {
        // Returns the set's own casing, so "zh-cn" gives "zh-CN"; unknown or null input gives
        // "en".
        return SupportedLanguages.FirstOrDefault(code => code.Equals(languageCode, StringComparison.OrdinalIgnoreCase)) ?? "en";
    }

    public static void SetLanguage(string languageCode)
    {
        var normalized = NormalizeLanguage(languageCode);
        var assemblyName = typeof(LocalizationService).Assembly.GetName().Name ?? "Shortcut Remover";
        var source = new Uri($"pack://application:,,,/{Uri.EscapeDataString(assemblyName)};component/Resources/Strings.{normalized}.xaml", UriKind.Absolute);

        var dictionaries = Application.Current.Resources.MergedDictionaries;
        // Matches by path substring, so the previously loaded dictionary is found whichever
        // language it was.
        var existing = dictionaries.FirstOrDefault(dictionary => dictionary.Source?.OriginalString.Contains("Resources/Strings.", StringComparison.OrdinalIgnoreCase) == true);
        if (existing != null)
        {
            dictionaries.Remove(existing);
        }

        var localized = new ResourceDictionary { Source = source };
        // Index 0 gives it the lowest precedence among merged dictionaries, since WPF searches
        // later ones first.
        dictionaries.Insert(0, localized);

        lock (Sync)
        {
            // Non-string keys are dropped, and a value converting to null maps to its own key.
            // Swapping the whole reference means Get sees either the old or the new snapshot.
            _strings = localized.Keys
                .OfType<string>()
                .ToDictionary(key => key, key => FrameworkConvert.ToString(localized[key]) ?? key, StringComparer.Ordinal);
        }

        CurrentLanguage = normalized;
        // Only "en" is widened, to "en-US"; other codes serve as culture names directly.
        var culture = normalized == "en" ? "en-US" : normalized;
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(culture);
    }

    public static string Get(string key)
    {
        lock (Sync)
        {
            if (_strings.TryGetValue(key, out var value))
            {
                return value;
            }
        }

        // A missing key returns the key itself rather than failing.
        return Application.Current?.TryFindResource(key)?.ToString() ?? key;
    }

    public static string Format(string key, params object[] arguments) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), arguments);
}
