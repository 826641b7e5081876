using System.Text.Json;

namespace ZalvoBex.Windows;

/// <summary>
/// Reads one field of a JSON object; a missing field, another kind or a non-object gives the default.
/// </summary>
internal static class JsonFields
{
    public static JsonElement? Field(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : null;

    public static string Text(JsonElement element, string name) =>
        Field(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString()! : "";

    public static double Number(JsonElement element, string name) =>
        Field(element, name) is { ValueKind: JsonValueKind.Number } value ? value.GetDouble() : 0;

    public static bool Flag(JsonElement element, string name) => Field(element, name)?.ValueKind == JsonValueKind.True;
}
