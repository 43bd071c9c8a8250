/*
 * Six outcomes of one remediation item; JSON writes them snake_case.
 */
namespace ShortcutRemover.App.Services;

public enum CliItemStatus
{
    Planned,
    Applied,
    Skipped,
    IdentityMismatch,
    Failed,
    Canceled
}
