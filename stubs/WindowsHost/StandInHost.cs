// Stand-in for the Windows host (WMI and the registry), compiled into the agent only when the build
// does not run on Windows. It answers from the JSON file named by VELRONO_WINDOWS_HOST:
//   { "wmi": { "<namespace>": { "<class>": [ { "<property>": value, ... } ] } },
//     "registry": { "Registry64" | "Registry32": { "<key path>": { "<value name>": value } } } }
// No variable or no file gives an empty host. It is not part of the agent on Windows.
using System.Text.Json;

namespace VelroNo.Agent;

internal static class StandInHost
{
    /// <summary>The file is read on every call, so a changed variable takes effect at once.</summary>
    private static JsonElement? Section(string name)
    {
        string? path = Environment.GetEnvironmentVariable("VELRONO_WINDOWS_HOST");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
        return Find(document.RootElement, name)?.Clone();
    }

    internal static IReadOnlyList<Dictionary<string, object?>> Instances(string scope, string className)
    {
        JsonElement? instances = Section("wmi") is JsonElement wmi && Find(wmi, scope) is JsonElement classes ? Find(classes, className) : null;
        return instances is JsonElement list
            ? list.EnumerateArray().Select(Properties).ToArray()
            : [];
    }

    /// <summary>Keys of one registry view by path, each with its values.</summary>
    internal static Dictionary<string, Dictionary<string, object?>> RegistryKeys(string view)
    {
        Dictionary<string, Dictionary<string, object?>> keys = new(StringComparer.OrdinalIgnoreCase);
        if (Section("registry") is JsonElement registry && Find(registry, view) is JsonElement paths)
        {
            foreach (JsonProperty key in paths.EnumerateObject())
                keys[key.Name] = Properties(key.Value);
        }
        return keys;
    }

    private static Dictionary<string, object?> Properties(JsonElement element) =>
        element.EnumerateObject().ToDictionary(property => property.Name, property => Value(property.Value), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Numbers become int (long past its range), arrays of numbers ushort[] as WMI's UInt16 arrays,
    /// arrays of strings string[].
    /// </summary>
    private static object? Value(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => value.TryGetInt32(out int number) ? (object)number : value.GetInt64(),
        JsonValueKind.Array when value.EnumerateArray().All(item => item.ValueKind == JsonValueKind.Number) =>
            value.EnumerateArray().Select(item => item.GetUInt16()).ToArray(),
        JsonValueKind.Array => value.EnumerateArray().Select(item => item.GetString()).ToArray(),
        _ => null,
    };

    private static JsonElement? Find(JsonElement parent, string name) =>
        parent.EnumerateObject().Where(property => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            .Select(property => (JsonElement?)property.Value).FirstOrDefault();
}
