namespace VelroNo.Agent;

internal static class AtomicFile
{
    /// <summary>
    /// Writes a temporary file in the target's folder, then moves it over the target, so a reader
    /// never sees a half-written file.
    /// </summary>
    public static void WriteAllText(string path, string text)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, overwrite: true);
    }
}
