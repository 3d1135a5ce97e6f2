/*
 * Posts a device id with a bearer token to an eligibility URL built from the configured endpoint's
 * authority, then turns the HTTP status into either a validated result or one of three exception
 * types. A successful body is deserialised into the private records, and Validate checks the
 * scheduling metadata before branching on the eligible flag. Only eligible responses reach
 * ValidateRelease. It requires every value the download will be checked against to equal the
 * matching value inside the canonical manifest JSON. The client keeps no state besides the
 * injected HttpClient and settings.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VelroNo.Agent;

internal sealed partial class AgentUpdateClient
{
    /// <summary>
    /// Ordinal comparison means a reason that differs only in letter case is rejected.
    /// </summary>
    static readonly HashSet<string> IneligibleReasons = new(StringComparer.Ordinal)
    {
        "asset_inactive","unsupported_platform","not_targeted","release_unavailable",
        "current_version_unknown","minimum_version_not_met","up_to_date"
    };

    readonly HttpClient http; readonly AgentSettings settings;

    public AgentUpdateClient(HttpClient httpClient, AgentSettings settings)
    {
        http = httpClient; this.settings = settings;
    }

    public async Task<AgentUpdateEligibilityResult> CheckAsync(
        Guid deviceId, string token, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Post, EligibilityEndpoint(settings.Endpoint))
        {
            Content = JsonContent.Create(new EligibilityRequest(deviceId))
        };
        request.Headers.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // ResponseHeadersRead lets the status be inspected before the body is read, and disposing
        // the response releases it.
        using var response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        // A body that is the JSON literal null becomes an exception here, while malformed JSON
        // surfaces as a JsonException from ReadFromJsonAsync.
        if (response.IsSuccessStatusCode)
            return Validate(await response.Content.ReadFromJsonAsync<EligibilityEnvelope>(
                cancellationToken) ?? throw new AgentUpdateResponseException(
                    "VelroNo returned an empty update eligibility response."));
        // Only 401 is an authentication failure, so a 403 falls through to the generic rejection
        // below.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new AgentUpdateAuthenticationException(
                "The device credential is not authorised to check update eligibility.");
        // 429 and every 5xx code count as transient, and all other non-success codes are treated
        // as permanent rejections.
        if (response.StatusCode == HttpStatusCode.TooManyRequests ||
            (int)response.StatusCode >= 500)
            throw new TransientAgentUpdateException(
                $"VelroNo temporarily failed the update eligibility request with HTTP {(int)response.StatusCode}.");
        throw new AgentUpdateResponseException(
            $"VelroNo rejected the update eligibility request with HTTP {(int)response.StatusCode}.");
    }

    internal static Uri EligibilityEndpoint(Uri ingestionEndpoint) =>
        new(ingestionEndpoint.GetLeftPart(UriPartial.Authority) +
            "/api/v1/agent-updates/eligibility", UriKind.Absolute);

    static AgentUpdateEligibilityResult Validate(EligibilityEnvelope envelope)
    {
        // JSON that omits data or meta still deserialises, leaving these non-nullable members
        // null, so they are checked before any use.
        if (envelope.Data is null || envelope.Meta is null)
            throw new AgentUpdateResponseException(
                "VelroNo returned an incomplete update eligibility response.");
        // The interval must lie between 15 minutes and 7 days inclusive. A missing
        // check_after_seconds deserialises to 0 and fails, as do 899 and 604801.
        if (envelope.Meta.ApiVersion != "v1" ||
            envelope.Meta.CheckAfterSeconds is < 900 or > 604800)
            throw new AgentUpdateResponseException(
                "VelroNo returned invalid update-check scheduling metadata.");
        if (!envelope.Data.Eligible)
        {
            // An ineligible answer must name a known reason and must not carry a release.
            if (string.IsNullOrWhiteSpace(envelope.Data.Reason) ||
                !IneligibleReasons.Contains(envelope.Data.Reason) ||
                envelope.Data.Release is not null)
                throw new AgentUpdateResponseException("VelroNo returned an invalid ineligible update response.");
            return new(false, envelope.Data.Reason, null, null, envelope.Meta.CheckAfterSeconds);
        }
        // An eligible answer is accepted only with reason approved_target, ring manual or pilot,
        // and a release present.
        if (envelope.Data.Reason != "approved_target" ||
            envelope.Data.RolloutRing is not ("manual" or "pilot") ||
            envelope.Data.Release is null)
            throw new AgentUpdateResponseException("VelroNo returned an invalid eligible update response.");
        AgentUpdateRelease release = ValidateRelease(envelope.Data.Release);
        return new(true, envelope.Data.Reason, envelope.Data.RolloutRing,
            release, envelope.Meta.CheckAfterSeconds);
    }

    /// <summary>
    /// The signature covers only the canonical manifest, so each value that the download is
    /// checked against must be the one the manifest states.
    /// </summary>
    static AgentUpdateRelease ValidateRelease(UpdateReleaseDocument release)
    {
        if (release.ReleaseId == Guid.Empty || release.SizeBytes <= 0 ||
            !VersionPattern().IsMatch(release.Version ?? "") || !HashPattern().IsMatch(release.Sha256 ?? "") ||
            new[] { release.Platform, release.Architecture, release.Channel, release.SignatureKeyId, release.Signature, release.CanonicalManifest }
                .Any(string.IsNullOrWhiteSpace))
            throw new AgentUpdateResponseException("VelroNo returned an invalid update release document.");
        // The URL must be absolute and accepted by AgentSettings.IsAllowedUri, and the parsed Uri
        // is reused in the result.
        if (!Uri.TryCreate(release.PackageUrl, UriKind.Absolute, out Uri? packageUri) || !AgentSettings.IsAllowedUri(packageUri))
            throw new AgentUpdateResponseException("VelroNo returned an invalid update package URL.");
        try
        {
            // Only parse errors are caught below, so the mismatch exception thrown inside this
            // block passes through unchanged.
            using var manifest = JsonDocument.Parse(release.CanonicalManifest);
            JsonElement root = manifest.RootElement;
            Dictionary<string, string?> expected = new(StringComparer.Ordinal)
            {
                ["version"] = release.Version, ["platform"] = release.Platform, ["architecture"] = release.Architecture,
                ["channel"] = release.Channel, ["package_url"] = release.PackageUrl, ["sha256"] = release.Sha256,
            };
            // release_id must be a string whose parsed Guid equals the document's, so different
            // textual forms of the same Guid still match. size_bytes must be a number that fits a
            // long and equals SizeBytes. Each of the six string fields must match exactly with
            // ordinal comparison, and extra manifest keys are ignored.
            bool matches = root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("release_id", out JsonElement releaseId) && releaseId.ValueKind == JsonValueKind.String
                && Guid.TryParse(releaseId.GetString(), out Guid signedId) && signedId == release.ReleaseId
                && root.TryGetProperty("size_bytes", out JsonElement size) && size.ValueKind == JsonValueKind.Number
                && size.TryGetInt64(out long signedSize) && signedSize == release.SizeBytes
                && expected.All(pair => root.TryGetProperty(pair.Key, out JsonElement value)
                    && value.ValueKind == JsonValueKind.String && value.GetString() == pair.Value);
            if (!matches)
                throw new AgentUpdateResponseException("The update release manifest does not match the release document.");
        }
        catch (JsonException)
        {
            throw new AgentUpdateResponseException("The update release manifest is not valid JSON.");
        }

        // Version and Sha256 cannot be null at this point, because the pattern checks above reject
        // the empty string used in place of null.
        return new AgentUpdateRelease(release.ReleaseId, release.Version!, release.Platform, release.Architecture, release.Channel,
            packageUri, release.Sha256!, release.SizeBytes, release.CanonicalManifest, release.SignatureKeyId, release.Signature);
    }

    [GeneratedRegex("^[0-9]+(?:\\.[0-9]+){1,3}(?:[-+][0-9A-Za-z.-]+)?$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();
    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex HashPattern();

    /// <summary>
    /// JsonPropertyName on the generated properties maps these records to the snake_case wire
    /// names.
    /// </summary>
    sealed record EligibilityRequest([property: JsonPropertyName("device_id")] Guid DeviceId);
    sealed record EligibilityEnvelope(
        [property: JsonPropertyName("data")] EligibilityData Data,
        [property: JsonPropertyName("meta")] EligibilityMeta Meta);
    sealed record EligibilityData(
        [property: JsonPropertyName("eligible")] bool Eligible,
        [property: JsonPropertyName("reason")] string Reason,
        [property: JsonPropertyName("rollout_ring")] string? RolloutRing,
        [property: JsonPropertyName("release")] UpdateReleaseDocument? Release);
    /// <summary>
    /// CheckAfterSeconds is a plain int, so an absent value becomes 0 rather than null.
    /// </summary>
    sealed record EligibilityMeta(
        [property: JsonPropertyName("api_version")] string ApiVersion,
        [property: JsonPropertyName("check_after_seconds")] int CheckAfterSeconds);
    /// <summary>
    /// SizeBytes is a long so that packages larger than 2 GB can be represented, and
    /// ValidateRelease requires it to be positive.
    /// </summary>
    sealed record UpdateReleaseDocument(
        [property: JsonPropertyName("release_id")] Guid ReleaseId,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("architecture")] string Architecture,
        [property: JsonPropertyName("channel")] string Channel,
        [property: JsonPropertyName("package_url")] string PackageUrl,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("size_bytes")] long SizeBytes,
        [property: JsonPropertyName("canonical_manifest")] string CanonicalManifest,
        [property: JsonPropertyName("signature_key_id")] string SignatureKeyId,
        [property: JsonPropertyName("signature")] string Signature);
}
