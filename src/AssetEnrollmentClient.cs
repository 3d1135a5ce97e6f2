/*
 * Enrolls a device with VelroNo and returns the ingestion credentials it issues. EnrollAsync
 * derives the enroll URL from the ingest URL and posts the device ID, agent version and hostname
 * as JSON, with the enrollment token as a bearer credential. A success reply is unwrapped from its
 * "data" envelope and accepted only if its device ID and ingest endpoint match the caller's.
 * Failure status codes map to authentication, rejection or transient exception types.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;

namespace VelroNo.Agent;

internal sealed class AssetEnrollmentClient
{
    private readonly HttpClient _httpClient;

    public AssetEnrollmentClient(HttpClient httpClient) => _httpClient = httpClient;

    public async Task<EnrollmentResult> EnrollAsync(
        Uri ingestEndpoint,
        Guid deviceId,
        string agentVersion,
        string hostname,
        string enrollmentToken,
        CancellationToken cancellationToken)
    {
        string ingestPath = ingestEndpoint.AbsolutePath;
        // Drops the last six characters of the path, the length of "ingest", without checking that
        // they spell it, then appends "enroll": "/api/v1/ingest" becomes "/api/v1/enroll". A path
        // shorter than six characters makes the slice throw. The query and fragment are cleared.
        Uri enrollmentEndpoint = new UriBuilder(ingestEndpoint)
        {
            Path = ingestPath[..^"ingest".Length] + "enroll",
            Query = string.Empty,
            Fragment = string.Empty,
        }.Uri;

        using HttpRequestMessage request = new(HttpMethod.Post, enrollmentEndpoint)
        {
            Content = JsonContent.Create(new EnrollmentRequest(
                deviceId,
                new(agentVersion),
                hostname)),
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", enrollmentToken);

        using HttpResponseMessage response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            // A JSON null body yields null here and becomes InvalidDataException.
            EnrollmentEnvelope envelope = await response.Content
                .ReadFromJsonAsync<EnrollmentEnvelope>(cancellationToken)
                ?? throw new InvalidDataException("VelroNo returned an empty enrollment response.");
            if (envelope.Data.DeviceId != deviceId)
            {
                throw new InvalidDataException("VelroNo returned a different device identifier.");
            }

            // The returned endpoint goes through AgentSettings.Validate, and the Endpoint it
            // yields must equal the caller's ingestEndpoint.
            if (AgentSettings.Validate(envelope.Data.IngestEndpoint, 360).Endpoint != ingestEndpoint)
            {
                throw new InvalidDataException("VelroNo returned an unexpected ingestion endpoint.");
            }

            return envelope.Data;
        }

        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized)
        {
            throw new EnrollmentAuthenticationException(
                "The VelroNo enrollment credential was rejected, expired or revoked.");
        }

        if (response.StatusCode
            is System.Net.HttpStatusCode.Conflict
                or System.Net.HttpStatusCode.UnprocessableEntity)
        {
            throw new EnrollmentRejectedException(
                $"VelroNo rejected device enrollment with HTTP {(int)response.StatusCode}.");
        }

        // Rate limiting (429) and any 5xx count as transient.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests
            || (int)response.StatusCode >= 500)
        {
            throw new EnrollmentTransientException(
                $"VelroNo temporarily failed device enrollment with HTTP {(int)response.StatusCode}.");
        }

        // Every other status, such as 400, 403 or 404, counts as a rejection.
        throw new EnrollmentRejectedException(
            $"VelroNo rejected device enrollment with HTTP {(int)response.StatusCode}.");
    }

    private sealed record EnrollmentRequest(
        [property: JsonPropertyName("device_id")] Guid DeviceId,
        [property: JsonPropertyName("agent")] EnrollmentAgent Agent,
        [property: JsonPropertyName("hostname")] string Hostname);

    private sealed record EnrollmentAgent([property: JsonPropertyName("version")] string Version);

    private sealed record EnrollmentEnvelope([property: JsonPropertyName("data")] EnrollmentResult Data);
}

/// <summary>
/// The JSON "data" payload of a successful enrollment, with snake_case field names.
/// </summary>
internal sealed record EnrollmentResult(
    [property: JsonPropertyName("device_id")] Guid DeviceId,
    [property: JsonPropertyName("ingestion_token")] string IngestionToken,
    [property: JsonPropertyName("ingest_endpoint")] string IngestEndpoint,
    [property: JsonPropertyName("replaced")] bool Replaced);
