/*
 * Posts an inventory report as JSON, with a bearer token, to the configured endpoint and turns the
 * HTTP outcome into either a result or a typed exception. A success response is unwrapped from its
 * "data" envelope. A 401 raises an authentication exception, and 429 or any 5xx raises a transient
 * one. A 422, 409 or any other failure raises a rejection. For a 422, the body's "errors" object
 * is read so that up to ten field names can be named in the message.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelroNo.Agent;

/// <summary>Sends signed inventory to the VelroNo ingestion API.</summary>
internal sealed class AssetIngestionClient
{
    /// <summary>
    /// The client comes from the caller and is never disposed by this class.
    /// </summary>
    private readonly HttpClient httpClient;
    private readonly AgentSettings settings;

    /// <summary>Creates an ingestion client.</summary>
    public AssetIngestionClient(HttpClient httpClient, AgentSettings settings)
    {
        this.httpClient = httpClient;
        this.settings = settings;
    }

    /// <summary>Submits one signed inventory report.</summary>
    public async Task<IngestionResult> IngestAsync(
        InventoryReport report,
        string token,
        CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, settings.Endpoint)
        {
            Content = JsonContent.Create(report)
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using HttpResponseMessage response = await httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            ;

        if (response.IsSuccessStatusCode)
        {
            // A body that is the JSON literal null deserializes to null, which becomes an
            // InvalidDataException.
            IngestionEnvelope payload = await response.Content
                .ReadFromJsonAsync<IngestionEnvelope>(cancellationToken)
                ?? throw new InvalidDataException("VelroNo returned an empty ingestion response.");
            return payload.Data;
        }

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new AgentAuthenticationException(
                "The configured VelroNo ingestion credential was rejected or revoked.");
        }

        if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
        {
            string? fields = await ReadValidationFieldsAsync(response.Content, cancellationToken);
            // With fields "hostname, os.version" the message ends "HTTP 422. Validation fields:
            // hostname, os.version.", and with no fields it ends at "HTTP 422.".
            string suffix = fields is null ? string.Empty : $" Validation fields: {fields}.";
            throw new AgentReportRejectedException(
                $"VelroNo rejected the inventory report with HTTP {(int)response.StatusCode}.{suffix}");
        }

        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            throw new AgentReportRejectedException(
                $"VelroNo rejected the inventory report with HTTP {(int)response.StatusCode}.");
        }

        // Only 429 and statuses of 500 or above count as temporary, so codes such as 400, 403 or
        // 404 fall through to the rejection below.
        if (response.StatusCode == HttpStatusCode.TooManyRequests
            || (int)response.StatusCode >= 500)
        {
            throw new TransientIngestionException(
                $"VelroNo temporarily failed the inventory request with HTTP {(int)response.StatusCode}.");
        }

        throw new AgentReportRejectedException(
            $"VelroNo rejected the inventory request with HTTP {(int)response.StatusCode}.");
    }

    private static async Task<string?> ReadValidationFieldsAsync(
        HttpContent content,
        CancellationToken cancellationToken)
    {
        try
        {
            await using Stream stream = await content.ReadAsStreamAsync(cancellationToken);
            using JsonDocument document = await JsonDocument
                .ParseAsync(stream, cancellationToken: cancellationToken);
            // The method returns null when "errors" is absent or is not a JSON object, so the
            // rejection message gets no field list.
            if (!document.RootElement.TryGetProperty("errors", out JsonElement errors)
                || errors.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Each name is kept only if it has at most 120 characters, all letters, digits, '-',
            // '.' or '_', and at most ten are kept. For example, "os.version" is kept and "bad
            // name!" is dropped.
            string[] fields = errors.EnumerateObject()
                .Select(item => item.Name)
                .Where(field => field.Length <= 120
                    && field.All(character => char.IsLetterOrDigit(character)
                        || character is '-' or '.' or '_'))
                .Take(10)
                .ToArray();
            // If every name was filtered out, null is returned rather than an empty string.
            return fields.Length == 0 ? null : string.Join(", ", fields);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The record maps the response shape {"data": ...} to the result returned by IngestAsync.
    /// </summary>
    private sealed record IngestionEnvelope([property: JsonPropertyName("data")] IngestionResult Data);
}
