/*
 * Immutable pair of a confidence level and a reason. None is a shared empty instance, and Review
 * and High are shorthand constructors for the other two levels.
 */
namespace ShortcutRemover.App.Services;
public sealed record LauncherAnalysis(LauncherConfidence Confidence, string Reason)
{
    public static readonly LauncherAnalysis None = new(LauncherConfidence.None, string.Empty);
    public static LauncherAnalysis Review(string reason) => new(LauncherConfidence.Review, reason);
    public static LauncherAnalysis High(string reason) => new(LauncherConfidence.High, reason);
}

public enum LauncherConfidence
{
    None,
    Review,
    High
}
