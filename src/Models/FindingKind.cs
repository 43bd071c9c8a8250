/*
 * Six kinds of finding, from malicious shortcuts to broken ones.
 */
namespace ShortcutRemover.App.Models;

public enum FindingKind
{
    MaliciousShortcut,
    SuspiciousPayload,
    AutorunEntry,
    HiddenUserData,
    SuspiciousHiddenFile,
    BrokenShortcut
}
