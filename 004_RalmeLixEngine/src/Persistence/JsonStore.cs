/*
 * Shared JSON read and write helpers for the settings and project files. Output is indented,
 * property names are camel case, and enums are written as camel-case strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeLix.Engine.Persistence;

internal static class JsonStore
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static T? Read<T>(string path)
    {
        // A missing file yields null for reference types. Malformed JSON throws an exception that
        // reaches the caller.
        if (!File.Exists(path)) return default;
        var json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<T>(json, Options);
    }

    public static void Write<T>(string path, T value)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(value, Options);

        // Atomic write via temporary file + replace.
        var tmp = path + ".tmp";
        // The full text goes to path.tmp first and is then swapped in with File.Replace, or moved
        // into place if the target does not exist yet. The target is therefore not touched until
        // the new text is completely written, and a leftover .tmp file is simply overwritten.
        File.WriteAllText(tmp, json);
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }
}
