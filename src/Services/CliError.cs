#nullable enable
namespace ShortcutRemover.App.Services;

/// <summary>CLI 오류는 단일 record로 구조화.</summary>
public sealed record CliError(string Code, string Message);
