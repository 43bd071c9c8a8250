using System.Windows;
using ShortcutRemover.App.Services;

namespace ShortcutRemover.App;

public partial class App
{
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // Language and theme are merged before the window is built, so its first lookups find them.
        var preferences = new UserPreferencesService();
        LocalizationService.SetLanguage(preferences.LoadLanguage());
        ThemeService.Apply(preferences.LoadTheme());
        MainWindow = new AllowListWindow(new AllowListService());
        MainWindow.Show();
    }
}
