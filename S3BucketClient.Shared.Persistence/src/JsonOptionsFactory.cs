/*
 * Shared serializer settings for the persisted files: indented output, camelCase property names
 * and enum values, and null properties omitted when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace S3BucketClient.Shared.Persistence;

internal static class JsonOptionsFactory
{
    public static JsonSerializerOptions Default { get; } = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
        },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
