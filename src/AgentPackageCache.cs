using System.Security.Cryptography;

namespace VelroNo.Agent;

internal sealed record AgentPackageCacheResult(bool Downloaded);

/// <summary>
/// Keeps verified update packages in the update cache. A package is only ever stored, never
/// opened, installed or run.
/// </summary>
internal sealed class AgentPackageCache
{
    private readonly HttpClient _http;
    private readonly AgentPaths _paths;
    private readonly AgentReleaseTrust _trust;

    public AgentPackageCache(HttpClient http, AgentPaths paths, AgentReleaseTrust trust)
    {
        _http = http;
        _paths = paths;
        _trust = trust;
    }

    public async Task<AgentPackageCacheResult> AcquireAsync(AgentUpdateRelease release, CancellationToken cancellationToken)
    {
        // Nothing is fetched for a release that the trust bundle does not vouch for.
        _trust.Verify(release);
        _paths.EnsureDirectories();
        string target = Path.Combine(_paths.UpdateCacheDirectory, release.ReleaseId.ToString("D") + ".package");
        if (File.Exists(target) && await MatchesAsync(target, release, cancellationToken))
            return new AgentPackageCacheResult(false);

        using HttpResponseMessage response = await _http.GetAsync(release.PackageUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // Redirects are not followed, so a 3xx answer fails here like any other non-success.
        if (!response.IsSuccessStatusCode)
            throw new AgentPackageDownloadException($"The update package download failed with HTTP {(int)response.StatusCode}.");

        string temporary = target + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            // The body is hashed as it is written, so the package is not read back to check it.
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            await using (Stream body = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (FileStream file = File.Create(temporary))
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    total += read;
                    if (total > release.SizeBytes)
                        throw new AgentPackageValidationException("The update package is larger than its signed size.");
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
            }

            if (total != release.SizeBytes || Convert.ToHexStringLower(hash.GetHashAndReset()) != release.Sha256)
                throw new AgentPackageValidationException("The update package does not match its signed size and SHA-256.");
            File.Move(temporary, target, overwrite: true);
            return new AgentPackageCacheResult(true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    private static async Task<bool> MatchesAsync(string path, AgentUpdateRelease release, CancellationToken cancellationToken)
    {
        await using FileStream file = File.OpenRead(path);
        if (file.Length != release.SizeBytes) return false;
        byte[] hash = await SHA256.HashDataAsync(file, cancellationToken);
        return Convert.ToHexStringLower(hash) == release.Sha256;
    }
}
