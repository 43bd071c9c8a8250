/*
 * Two scan depths; Quick is the default value zero.
 */
namespace ShortcutRemover.App.Models;

public enum ScanDepth
{
    Quick,
    Deep
}
