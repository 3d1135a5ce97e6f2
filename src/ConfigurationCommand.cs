/*
 * Implements the configure command. It parses the endpoint and an optional interval, prompts for
 * the ingestion credential, and then saves the settings followed by the credential. All parsing
 * and the blank-credential check happen before the first write, so a usage error, a bad interval
 * or an empty credential leaves no file behind. EnrollmentCommand reuses ParseSettings and
 * ReadSecret.
 */
using System.Globalization;

namespace VelroNo.Agent;

internal static class ConfigurationCommand
{
    public static int Run(string[] args, AgentPaths paths)
    {
        AgentSettings settings = ParseSettings(args);
        string credential = ReadSecret("Ingestion credential");
        settings.Save(paths);
        new CredentialStore(paths).Write(credential);
        Console.WriteLine($"Saved settings: endpoint {settings.Endpoint}, interval {settings.IntervalMinutes} minutes.");
        Console.WriteLine("Saved the ingestion credential to " + paths.CredentialFile + ".");
        return 0;
    }

    /// <summary>
    /// Reads "&lt;command&gt; &lt;ingest-endpoint&gt; [interval-minutes]"; the interval is 360 minutes when
    /// not given.
    /// </summary>
    internal static AgentSettings ParseSettings(string[] args)
    {
        // args[0] is the command word, so "configure <endpoint>" counts as two entries and the
        // usage text echoes that command.
        if (args.Length is < 2 or > 3)
            throw new ArgumentException($"Usage: {args[0]} <ingest-endpoint> [interval-minutes]");
        int intervalMinutes = 360;
        // NumberStyles.None accepts bare digits only, so "+60", " 60" or "-5" fail here rather
        // than at the range check.
        if (args.Length == 3 && !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out intervalMinutes))
            throw new ArgumentException("The interval must be a whole number of minutes.");
        return AgentSettings.Validate(args[1], intervalMinutes);
    }

    /// <summary>The prompt goes to standard error, so standard output carries only results.</summary>
    internal static string ReadSecret(string name)
    {
        Console.Error.Write(name + ": ");
        string secret = SecretInput.Read().Trim();
        Console.Error.WriteLine();
        // The secret is trimmed first, so input of only spaces and a newline counts as empty.
        return secret.Length != 0 ? secret : throw new ArgumentException(name + " must not be empty.");
    }
}
