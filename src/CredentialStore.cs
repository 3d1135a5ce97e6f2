/*
 * Stores and reads the ingestion bearer token as the whole text of the credential file.
 */
namespace VelroNo.Agent;

/// <summary>Holds the bearer token that the agent presents to the ingestion API.</summary>
internal sealed class CredentialStore
{
    private readonly AgentPaths _paths;

    public CredentialStore(AgentPaths paths) => _paths = paths;

    public string Read()
    {
        // Surrounding whitespace is trimmed, so a missing, empty or whitespace-only file all give
        // the same not-configured error.
        string credential = File.Exists(_paths.CredentialFile) ? File.ReadAllText(_paths.CredentialFile).Trim() : string.Empty;
        return credential.Length != 0
            ? credential
            : throw new InvalidOperationException("No ingestion credential is stored: run configure or enroll.");
    }

    public void Write(string credential)
    {
        _paths.EnsureDirectories();
        AtomicFile.WriteAllText(_paths.CredentialFile, credential);
    }
}
