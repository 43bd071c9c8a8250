namespace ShortcutRemover.App.Models;

/// <summary>Metadata along a .lnk shortcut.</summary>
/// <param name="TargetPath">Shortcut's target path.</param>
/// <param name="Arguments">Shortcut's arguments.</param>
/// <param name="WorkingDirectory">Shortcut's working directory.</param>
/// <param name="IconLocation">Shortcut's icon location.</param>
public sealed record ShortcutMetadata(string TargetPath, string Arguments, string WorkingDirectory, string IconLocation);

/// <summary>Encapsulates data that provides context of the shortcut to remove.</summary>
/// <param name="ShortcutPath">Full path to the shortcut.</param>
/// <param name="Metadata">Metadata along the shortcut.</param>
/// <param name="IsInTargetRoot">Whether or not the shortcut is in the target directory.</param>
/// <param name="TargetExists">Whether or not the target of the shortcut exists.</param>
/// <param name="TargetIsHidden">Whether or not the target of the shortcut is hidden.</param>
/// <param name="HasMatchingHiddenItem">Whether or not the target directory has a hidden item with a matching name of the shortcut.</param>
/// <param name="ReferencedPayloadPath">Path the shortcut is pointing to.</param>
/// <param name="ReferencedPayloadExists">Whether or not the path is recognized as an item.</param>
/// <param name="ReferencedPayloadHidden">Whether or not the path is hidden.</param>
public sealed record ShortcutContext(
    string ShortcutPath,
    ShortcutMetadata Metadata,
    bool IsInTargetRoot,
    bool TargetExists,
    bool TargetIsHidden,
    bool HasMatchingHiddenItem,
    string ReferencedPayloadPath,
    bool ReferencedPayloadExists,
    bool ReferencedPayloadHidden);
