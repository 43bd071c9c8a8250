/*
 * Swaps the application's theme dictionary and tints native title bars to match. Apply loads the
 * named XAML dictionary from this assembly, puts it in place of the current theme dictionary,
 * records the name, then runs ApplyTitleBar on every open window; ApplyTitleBar reads
 * CurrentTheme, so the name is stored first.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ShortcutRemover.App.Compatibility;

namespace ShortcutRemover.App.Services;

/// <summary>
/// Applies theme resources and native window chrome.
/// </summary>
public static class ThemeService
{
    public static string CurrentTheme { get; private set; } = "light";

    public static void Apply(string theme)
    {
        var normalizedTheme = UserPreferencesService.NormalizeTheme(theme);
        var application = Application.Current ?? throw new InvalidOperationException("The application is not running.");
        // Throws unless called on the UI thread, which owns the application's resources and
        // windows.
        application.Dispatcher.VerifyAccess();

        var assemblyName = typeof(ThemeService).Assembly.GetName().Name;
        // The assembly name is escaped so it forms a valid pack URI segment, giving a path ending
        // in Resources/Theme.dark.xaml for "dark".
        var uri = new Uri(
            $"pack://application:,,,/{Uri.EscapeDataString(assemblyName!)};component/Resources/Theme.{normalizedTheme}.xaml");
        var dictionary = new ResourceDictionary { Source = uri };
        var merged = application.Resources.MergedDictionaries;
        var current = merged.FirstOrDefault(IsThemeDictionary);
        if (current is null)
        {
            merged.Add(dictionary);
        }
        else
        {
            // Replacing in place keeps the old theme from lingering beside the new one.
            merged[merged.IndexOf(current)] = dictionary;
        }

        CurrentTheme = normalizedTheme;
        foreach (Window window in application.Windows)
        {
            ApplyTitleBar(window);
        }
    }

    public static void ApplyTitleBar(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // The handle is zero until the native window is created, so callers with unshown windows
        // reapply this on SourceInitialized.
        if (handle == IntPtr.Zero || !FrameworkOperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            var enabled = CurrentTheme == "dark" ? 1 : 0;
            // Sends 1 for "dark" and 0 for any other theme; the returned status is ignored.
            _ = DwmSetWindowAttribute(handle, 20, ref enabled, sizeof(int));
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private static bool IsThemeDictionary(ResourceDictionary dictionary)
    {
        var source = dictionary.Source;
        return source is not null &&
               source.OriginalString.Contains("Resources/Theme.", StringComparison.OrdinalIgnoreCase);
    }
}
