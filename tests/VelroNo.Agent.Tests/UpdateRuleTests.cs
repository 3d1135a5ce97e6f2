/*
 * Checks that the update path refuses what it must: release documents that break a rule, packages
 * that fail trust, hash, size or download checks, and malformed trust bundles. It also checks when
 * the next eligibility check falls due. Each case runs against a loopback peer or a temporary
 * folder, with a fresh signing key.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace VelroNo.Agent.Tests;

public sealed class UpdateRuleTests
{
    /// <summary>
    /// 20 bytes long, so a size_bytes of 21 disagrees with the package.
    /// </summary>
    private static readonly byte[] Package = Encoding.UTF8.GetBytes("signed package bytes");
    private readonly TestRelease _release = new();

    /// <summary>
    /// The first three rows change a field only inside the signed manifest, so the document
    /// disagrees with what was signed. The next three change both, staying consistent but holding a
    /// value refused on its own. The last blanks the signature outside the manifest.
    /// </summary>
    [Theory]
    [InlineData("sha256", "\"0000000000000000000000000000000000000000000000000000000000000000\"", true, false)]
    [InlineData("release_id", "\"11111111-2222-3333-4444-555555555555\"", true, false)]
    [InlineData("size_bytes", "21", true, false)]
    [InlineData("package_url", "\"http://packages.example/agent.msi\"", true, true)]
    [InlineData("sha256", "\"A8F7D4C0E5B6A1F2C3D4E5F60718293A4B5C6D7E8F9011223344556677889900\"", true, true)]
    [InlineData("version", "\"latest\"", true, true)]
    [InlineData("signature", "\" \"", false, true)]
    public async Task AnApprovedReleaseIsRefused_WhenItsDocumentBreaksARule(string field, string json, bool inManifest, bool inDocument)
    {
        using LoopbackPeer peer = new(request =>
        {
            // The package URL is resolved against the incoming request, so it names /agent.msi on
            // the same loopback host.
            JsonObject document = _release.Document(new Uri(request.Url, "/agent.msi"), Package, manifest =>
            {
                if (inManifest) manifest[field] = JsonNode.Parse(json);
            });
            if (inDocument) document[field] = JsonNode.Parse(json);
            return (200, TestRelease.Eligibility(true, "approved_target", document));
        });
        AgentUpdateClient client = new(new HttpClient(), AgentSettings.Validate(peer.IngestUri.AbsoluteUri, 60));

        // The refusal must come from the check itself, before anything is downloaded.
        await Assert.ThrowsAsync<AgentUpdateResponseException>(() => client.CheckAsync(Guid.NewGuid(), "device-token", CancellationToken.None));
    }

    /// <summary>
    /// A bundle that lacks test-key refuses before any fetch. A one-letter case change or extra
    /// bytes fail validation, and a 302 fails the download.
    /// </summary>
    [Theory]
    [InlineData("untrusted-key", 200, "signed package bytes", typeof(AgentUpdateTrustException))]
    [InlineData("test-key", 200, "Signed package bytes", typeof(AgentPackageValidationException))]
    [InlineData("test-key", 200, "signed package bytes, and more", typeof(AgentPackageValidationException))]
    [InlineData("test-key", 302, "", typeof(AgentPackageDownloadException))]
    public async Task APackageIsRefused_AndNothingIsLeftInTheCache(string trustedKeyId, int status, string served, Type refusal)
    {
        using LoopbackPeer peer = new(_ => (status, served));
        AgentPaths paths = new(Directory.CreateTempSubdirectory("agent-").FullName);
        paths.EnsureDirectories();
        // Automatic redirects are off, so the 302 reaches the cache as served.
        AgentPackageCache cache = new(new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }), paths, _release.Trust(trustedKeyId));

        Exception exception = await Record.ExceptionAsync(() => cache.AcquireAsync(_release.Release(new Uri(peer.BaseUri, "agent.msi"), Package), CancellationToken.None));

        Assert.IsType(refusal, exception);
        Assert.Empty(Directory.GetFiles(paths.UpdateCacheDirectory));
        // Nothing is fetched for a release that the trust bundle does not vouch for.
        Assert.Equal(refusal == typeof(AgentUpdateTrustException) ? 0 : 1, peer.Requests.Count);
    }

    [Theory]
    [InlineData("{\"schema\":2,\"keys\":{\"k\":\"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\"},\"allowed_hosts\":[\"a.example\"]}")]
    [InlineData("{\"schema\":1,\"keys\":{\"k\":\"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA==\"},\"allowed_hosts\":[\"a.example\"]}")]
    [InlineData("{\"schema\":1,\"keys\":{\"k\":\"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\"},\"allowed_hosts\":[\"a.example\",\"A.example\"]}")]
    public void ATrustBundleIsRefused_ForAWrongSchemaKeyLengthOrRepeatedHost(string bundle)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, bundle);

        Assert.Throws<AgentUpdateTrustException>(() => AgentReleaseTrust.Load(path));
    }

    [Fact]
    public void TheNextCheckIsDueWhenTheServerSaid_AndAFailedCheckDefersIt()
    {
        AgentUpdateStateStore store = new(new AgentPaths(Directory.CreateTempSubdirectory("agent-").FullName));
        DateTimeOffset now = new(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);
        // A store with nothing recorded is due at once.
        Assert.True(store.IsDue(now));

        // A check_after_seconds of 3600 makes the check due at exactly 60 minutes and not at 59.
        store.Record(new AgentUpdateEligibilityResult(false, "up_to_date", null!, null, 3600), now);
        Assert.False(store.IsDue(now.AddMinutes(59)));
        Assert.True(store.IsDue(now.AddMinutes(60)));

        // A deferral of six hours keeps the check not due at five.
        store.Defer(now, TimeSpan.FromHours(6));
        Assert.False(store.IsDue(now.AddHours(5)));
    }
}
