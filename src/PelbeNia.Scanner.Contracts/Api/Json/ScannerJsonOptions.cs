/*
 * Builds one shared serializer configuration for scanner API payloads: snake_case names for
 * properties, dictionary keys and enums, nulls left out on write, and compact output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeNia.Scanner.Contracts.Api.Json;

public static class ScannerJsonOptions
{
    public static JsonSerializerOptions Default { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition =
                JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
            Converters =
            {
                new JsonStringEnumConverter(
                    JsonNamingPolicy.SnakeCaseLower,
                    allowIntegerValues: true
                )
            }
        };
    }
}
