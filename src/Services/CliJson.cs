/*
 * Serializes remediation envelopes to compact JSON with one shared options instance, using
 * camelCase keys, leaving out null properties and writing enums as lower snake_case strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ShortcutRemover.App.Services;

public static class CliJson
{
    /// <summary>
    /// Built once when the class is first used and shared by every Serialize call, so changing it
    /// changes all CLI output.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    public static string Serialize(CliRemediationEnvelope value)
    {
        return JsonSerializer.Serialize(value, Options);
    }

    private static JsonSerializerOptions CreateOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DictionaryKeyPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
            Converters =
            {
                new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower)
            }
        };
    }
}
