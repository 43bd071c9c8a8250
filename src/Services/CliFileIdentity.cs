#nullable enable
using System;
using System.IO;

namespace ShortcutRemover.App.Services;

/// <summary>FileIdentity 및 Sha256 바인딩 값을 담는 readonly record.</summary>
public sealed record CliFileIdentity(
    string? LogicalPath,
    string FinalPath,
    string FileIdentity,
    long Size,
    string Sha256,
    DateTime LastWriteTimeUtc,
    FileAttributes Attributes,
    uint LinkCount);
