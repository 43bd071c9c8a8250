using System.Runtime.CompilerServices;

namespace ShortcutRemover.App.Tests;

internal static class TestProfile
{
    /// <summary>
    /// Off Windows, the user's local application data folder, where DPAPI's stand-in keeps its key,
    /// is a temporary folder for the whole run, so no test touches the real profile.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryProfile()
    {
        if (OperatingSystem.IsWindows())
            return;
        var profile = new TempFolder();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", profile.Path);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => profile.Dispose();
    }
}
