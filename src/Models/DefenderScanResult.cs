/*
 * Immutable scan result carrying an availability flag, exit code, summary and output.
 */
namespace ShortcutRemover.App.Models;

public sealed record DefenderScanResult(bool IsAvailable, int ExitCode, string Summary, string Output);
