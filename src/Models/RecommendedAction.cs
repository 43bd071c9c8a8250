/*
 * Four actions a finding can recommend; Review is value zero.
 */
namespace ShortcutRemover.App.Models;

public enum RecommendedAction
{
    Review,
    Remove,
    Quarantine,
    RestoreAttributes
}
