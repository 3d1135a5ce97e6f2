/*
 * Immutable description of one update package: target, download URI, Sha256 and size, plus a
 * canonical manifest with its signature and key id.
 */
namespace VelroNo.Agent;

internal sealed record AgentUpdateRelease(
    Guid ReleaseId,
    string Version,
    string Platform,
    string Architecture,
    string Channel,
    Uri PackageUri,
    string Sha256,
    long SizeBytes,
    string CanonicalManifest,
    string SignatureKeyId,
    string Signature
);
