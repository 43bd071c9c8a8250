namespace ShortcutRemover.App.Tests;

/// <summary>
/// A fresh folder under the system temporary path for one test, removed with everything in it.
/// </summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("shortcut-remover-tests-").FullName;

    public string Combine(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
