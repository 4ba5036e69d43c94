/*
 * Shared serializer settings: camelCase names, case-insensitive reads, enums as camelCase strings
 * with integers still accepted, and null properties left out when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelvoRa.Shared.Serialization;

public static class KioskJsonOptions
{
    public static JsonSerializerOptions Default { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
