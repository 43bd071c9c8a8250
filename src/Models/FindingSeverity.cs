/*
 * Five severity levels declared from Information up to Critical.
 */
namespace ShortcutRemover.App.Models;

public enum FindingSeverity
{
    Information,
    Low,
    Medium,
    High,
    Critical
}
