// Stand-in for the Windows registry on builds that do not run on Windows: only the members that the
// collectors call, answering from StandInHost. These types shadow the framework's own (CS0436 is
// silenced for this build). Not part of the agent on Windows.
using VelroNo.Agent;

namespace Microsoft.Win32;

internal enum RegistryHive { LocalMachine }

internal enum RegistryView { Default, Registry64, Registry32 }

internal static class Registry
{
    /// <summary>The default view of a 64-bit process is the 64-bit one.</summary>
    public static RegistryKey LocalMachine => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
}

internal sealed class RegistryKey : IDisposable
{
    private readonly Dictionary<string, Dictionary<string, object?>> _keys;
    private readonly string _path;

    private RegistryKey(Dictionary<string, Dictionary<string, object?>> keys, string path)
    {
        _keys = keys;
        _path = path;
    }

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) =>
        new(StandInHost.RegistryKeys(view == RegistryView.Registry32 ? "Registry32" : "Registry64"), "");

    /// <summary>A key exists when it, or a key below it, is listed.</summary>
    public RegistryKey? OpenSubKey(string name, bool writable = false)
    {
        string path = _path.Length == 0 ? name : _path + @"\" + name;
        return _keys.Keys.Any(key => key.Equals(path, StringComparison.OrdinalIgnoreCase) || key.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase))
            ? new RegistryKey(_keys, path)
            : null;
    }

    public string[] GetSubKeyNames()
    {
        string prefix = _path.Length == 0 ? "" : _path + @"\";
        return _keys.Keys
            .Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && key.Length > prefix.Length)
            .Select(key => key[prefix.Length..].Split('\\')[0])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public object? GetValue(string? name) => _keys.GetValueOrDefault(_path)?.GetValueOrDefault(name ?? "");

    public void Dispose() { }
}
