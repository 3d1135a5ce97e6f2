/*
 * Loads a JSON trust bundle of Ed25519 public keys by id and allowed package hosts, then checks
 * update releases against it. Load checks the bundle strictly and rejects all of it if any single
 * entry fails. Verify works only on the resulting in-memory sets: the package host must be listed,
 * the key id must be known, and the signature over the canonical manifest must check out. Every
 * rejection is raised as AgentUpdateTrustException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace VelroNo.Agent;

internal sealed class AgentUpdateTrustException(string message) : Exception(message);

internal sealed class AgentReleaseTrust
{
    private readonly IReadOnlyDictionary<string, byte[]> keys;
    private readonly IReadOnlySet<string> allowedHosts;

    public AgentReleaseTrust(IReadOnlyDictionary<string, byte[]> keys, IReadOnlySet<string> allowedHosts)
    {
        this.keys = keys;
        this.allowedHosts = allowedHosts;
    }

    public static AgentReleaseTrust Load(string path)
    {
        if (!File.Exists(path))
            throw new AgentUpdateTrustException("The independently distributed release trust bundle is missing.");
        TrustDocument? document;
        // Web defaults match property names without regard to case, so "schema" and "keys" bind,
        // while allowed_hosts needs the explicit name on the record. Only JsonException is
        // rewrapped, so file read errors propagate unchanged.
        try { document = JsonSerializer.Deserialize<TrustDocument>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)); }
        catch (JsonException) { throw new AgentUpdateTrustException("The release trust bundle is invalid."); }
        // The bundle must hold 1 to 4 keys and 1 to 8 hosts, so a bundle with five keys fails as a
        // whole.
        if (document is null || document.Schema != 1 || document.Keys is null || document.AllowedHosts is null || document.Keys.Count is < 1 or > 4 || document.AllowedHosts.Count is < 1 or > 8)
            throw new AgentUpdateTrustException("The release trust bundle is invalid.");
        var parsedKeys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var pair in document.Keys)
        {
            if (string.IsNullOrWhiteSpace(pair.Key) || pair.Key.Length > 100 || string.IsNullOrWhiteSpace(pair.Value))
                throw new AgentUpdateTrustException("The release trust bundle contains an invalid key.");
            byte[] key;
            try { key = Convert.FromBase64String(pair.Value); }
            catch (FormatException) { throw new AgentUpdateTrustException("The release trust bundle contains an invalid key."); }
            // An Ed25519 public key is 32 bytes. Key ids compare ordinally, so "A" and "a" are
            // separate ids.
            if (key.Length != 32 || !parsedKeys.TryAdd(pair.Key, key))
                throw new AgentUpdateTrustException("The release trust bundle contains an invalid key.");
        }
        var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var host in document.AllowedHosts)
        {
            // CheckHostName rejects text that is neither a DNS name nor an IP address. Adding to a
            // case-insensitive set also rejects entries that differ only by case.
            if (string.IsNullOrWhiteSpace(host) || Uri.CheckHostName(host) == UriHostNameType.Unknown || !hosts.Add(host))
                throw new AgentUpdateTrustException("The release trust bundle contains an invalid package host.");
        }
        return new AgentReleaseTrust(parsedKeys, hosts);
    }

    internal void Verify(AgentUpdateRelease release)
    {
        // IdnHost is the Punycode form of the host, so non-ASCII hosts must be listed in the
        // bundle in that ASCII form.
        if (!allowedHosts.Contains(release.PackageUri.IdnHost))
            throw new AgentUpdateTrustException("The release package host is not independently trusted.");
        if (!keys.TryGetValue(release.SignatureKeyId, out var publicKey))
            throw new AgentUpdateTrustException("The release signing key is not independently trusted.");
        byte[] signature;
        try { signature = Convert.FromBase64String(release.Signature); }
        catch (FormatException) { throw new AgentUpdateTrustException("The release signature is invalid."); }
        var verifier = new Ed25519Signer();
        // Passing false sets up verification rather than signing. The signature must cover exactly
        // the UTF-8 bytes of CanonicalManifest, so changing any byte makes VerifySignature fail.
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
        var payload = Encoding.UTF8.GetBytes(release.CanonicalManifest);
        verifier.BlockUpdate(payload, 0, payload.Length);
        if (!verifier.VerifySignature(signature))
            throw new AgentUpdateTrustException("The release signature could not be verified by the agent trust bundle.");
    }

    private sealed record TrustDocument(int Schema, Dictionary<string, string> Keys, [property: JsonPropertyName("allowed_hosts")] List<string> AllowedHosts);
}
