/*
 * Outcome of a whole CLI operation: succeeded, failed or canceled.
 */
namespace ShortcutRemover.App.Services;

public enum CliOperationStatus
{
    Succeeded,
    Failed,
    Canceled
}
