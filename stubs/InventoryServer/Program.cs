// Stand-in for the inventory server, not part of the agent: a small working replacement that
// answers the server contract of ../shared/PROJECT.md on 127.0.0.1 only, from its own in-memory
// state. Options (all as --name value):
//   --port 5080, --enrollment-token T (required), --ingestion-token T (accepted for any device),
//   --data-dir D (accepted reports are written here), --trust-file F (the trust bundle it writes),
//   --release-package P with --release-version V [--release-channel stable] [--release-ring pilot]
//   [--release-devices id,id] (all devices when none), --check-after-seconds 3600.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
IConfiguration options = builder.Configuration;
builder.WebHost.UseUrls($"http://127.0.0.1:{options.GetValue("port", 5080)}");
string enrollmentToken = options["enrollment-token"] ?? throw new ArgumentException("--enrollment-token is required.");
string? anyDeviceToken = options["ingestion-token"];
string dataDirectory = options["data-dir"] ?? "reports";
string trustFile = options["trust-file"] ?? "release-trust.json";
int checkAfterSeconds = options.GetValue("check-after-seconds", 3600);
string? packageFile = options["release-package"];
Release? release = packageFile is null ? null : new Release(
    Guid.NewGuid(),
    options["release-version"] ?? throw new ArgumentException("--release-version is required with --release-package."),
    options["release-channel"] ?? "stable",
    options["release-ring"] ?? "pilot",
    Path.GetFullPath(packageFile),
    Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(packageFile))),
    new FileInfo(packageFile).Length,
    (options["release-devices"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Guid.Parse).ToHashSet());

// The signing key lives only as long as this process; the trust bundle it writes names its key.
Ed25519KeyPairGenerator generator = new();
generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
var keyPair = generator.GenerateKeyPair();
byte[] publicKey = ((Ed25519PublicKeyParameters)keyPair.Public).GetEncoded();
string keyId = "stand-in-" + Convert.ToHexStringLower(SHA256.HashData(publicKey))[..12];
File.WriteAllText(trustFile, new JsonObject
{
    ["schema"] = 1,
    ["keys"] = new JsonObject { [keyId] = Convert.ToBase64String(publicKey) },
    ["allowed_hosts"] = new JsonArray("127.0.0.1"),
}.ToJsonString());

Dictionary<Guid, string> deviceTokens = [];
Dictionary<Guid, Device> devices = [];
(string, Func<JsonNode?, bool>)[] reportFields =
[
    ("device_id", IsGuid), ("observed_at", node => node is JsonValue value && value.TryGetValue(out DateTimeOffset _)),
    ("agent.version", IsText), ("agent.interval_minutes", node => node is JsonValue value && value.TryGetValue(out int _)),
    ("device.hostname", IsText), ("device.device_type", IsText), ("operating_system.name", IsText),
    ("hardware", node => node is JsonObject), ("network_interfaces", node => node is JsonArray),
];

WebApplication app = builder.Build();

app.MapPost("/api/v1/inventory/enroll", async (HttpRequest request) =>
{
    if (Bearer(request) != enrollmentToken) return Results.Unauthorized();
    JsonNode? body = await ReadAsync(request);
    Dictionary<string, string[]> errors = Invalid(body, [("device_id", IsGuid), ("agent.version", IsText), ("hostname", IsText)]);
    if (errors.Count != 0) return Results.UnprocessableEntity(new { errors });
    Guid deviceId = body!["device_id"]!.GetValue<Guid>();
    string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    bool replaced;
    lock (devices)
    {
        // The earlier token of a device that enrolls again stops working here.
        replaced = deviceTokens.ContainsKey(deviceId);
        deviceTokens[deviceId] = token;
    }
    string ingestEndpoint = $"{request.Scheme}://{request.Host}{request.Path.Value![..^"enroll".Length]}ingest";
    return Results.Ok(new { data = new { device_id = deviceId, ingestion_token = token, ingest_endpoint = ingestEndpoint, replaced } });
});

app.MapPost("/api/v1/inventory/ingest", async (HttpRequest request) =>
{
    if (!TryAuthorize(request, out Guid? tokenDevice)) return Results.Unauthorized();
    string text = await new StreamReader(request.Body).ReadToEndAsync();
    JsonNode? body = Parse(text);
    Dictionary<string, string[]> errors = Invalid(body, reportFields);
    if (errors.Count != 0) return Results.UnprocessableEntity(new { errors });
    Guid deviceId = body!["device_id"]!.GetValue<Guid>();
    if (tokenDevice is not null && tokenDevice != deviceId) return Results.Conflict();
    DateTimeOffset observedAt = body["observed_at"]!.GetValue<DateTimeOffset>();
    bool created, stale;
    Device device;
    lock (devices)
    {
        created = !devices.TryGetValue(deviceId, out Device? known);
        device = known ?? new Device(Guid.NewGuid(), observedAt, "");
        stale = observedAt < device.LastObservedAt;
        if (!stale) devices[deviceId] = device = device with { LastObservedAt = observedAt, AgentVersion = body["agent"]!["version"]!.GetValue<string>() };
    }
    Directory.CreateDirectory(dataDirectory);
    File.WriteAllText(Path.Combine(dataDirectory, $"{deviceId:D}-{DateTime.UtcNow:yyyyMMddTHHmmssfffffff}.json"), text);
    return Results.Ok(new { data = new { asset_id = device.AssetId, device_id = deviceId, created, stale, reported_at = DateTimeOffset.UtcNow } });
});

app.MapPost("/api/v1/agent-updates/eligibility", async (HttpRequest request) =>
{
    if (!TryAuthorize(request, out Guid? tokenDevice)) return Results.Unauthorized();
    JsonNode? body = await ReadAsync(request);
    Dictionary<string, string[]> errors = Invalid(body, [("device_id", IsGuid)]);
    if (errors.Count != 0) return Results.UnprocessableEntity(new { errors });
    Guid deviceId = body!["device_id"]!.GetValue<Guid>();
    if (tokenDevice is not null && tokenDevice != deviceId) return Results.Conflict();
    string? reported;
    lock (devices) reported = devices.GetValueOrDefault(deviceId)?.AgentVersion;
    string reason = reported is null ? "current_version_unknown"
        : release is null ? "release_unavailable"
        : release.Devices.Count != 0 && !release.Devices.Contains(deviceId) ? "not_targeted"
        : NumericVersion(reported) >= NumericVersion(release.Version) ? "up_to_date"
        : "approved_target";
    JsonObject? document = reason == "approved_target" ? Document(request, release!) : null;
    return Results.Ok(new
    {
        data = new { eligible = document is not null, reason, rollout_ring = document is null ? null : release!.Ring, release = document },
        meta = new { api_version = "v1", check_after_seconds = checkAfterSeconds },
    });
});

app.MapGet("/packages/{id:guid}", (Guid id) =>
    release is not null && id == release.Id ? Results.Bytes(File.ReadAllBytes(release.PackageFile), "application/octet-stream") : Results.NotFound());

app.Run();

// The release document carries its canonical manifest, signed with this process's key.
JsonObject Document(HttpRequest request, Release release)
{
    JsonObject manifest = new()
    {
        ["release_id"] = release.Id.ToString("D"),
        ["version"] = release.Version,
        ["platform"] = "windows",
        ["architecture"] = "x64",
        ["channel"] = release.Channel,
        ["package_url"] = $"{request.Scheme}://{request.Host}/packages/{release.Id:D}",
        ["sha256"] = release.Sha256,
        ["size_bytes"] = release.SizeBytes,
    };
    string canonical = manifest.ToJsonString();
    byte[] payload = Encoding.UTF8.GetBytes(canonical);
    Ed25519Signer signer = new();
    signer.Init(true, keyPair.Private);
    signer.BlockUpdate(payload, 0, payload.Length);
    JsonObject document = (JsonObject)manifest.DeepClone();
    document["canonical_manifest"] = canonical;
    document["signature_key_id"] = keyId;
    document["signature"] = Convert.ToBase64String(signer.GenerateSignature());
    return document;
}

// A device token speaks for its own device; the --ingestion-token for any (device null).
bool TryAuthorize(HttpRequest request, out Guid? device)
{
    string? token = Bearer(request);
    device = null;
    if (token is null) return false;
    if (token == anyDeviceToken) return true;
    lock (devices)
    {
        device = deviceTokens.Where(pair => pair.Value == token).Select(pair => (Guid?)pair.Key).FirstOrDefault();
    }
    return device is not null;
}

static string? Bearer(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
}

static async Task<JsonNode?> ReadAsync(HttpRequest request) => Parse(await new StreamReader(request.Body).ReadToEndAsync());

static JsonNode? Parse(string text)
{
    try { return JsonNode.Parse(text); }
    catch (JsonException) { return null; }
}

// Each dotted path that is missing or malformed is named in the 422 body.
static Dictionary<string, string[]> Invalid(JsonNode? body, (string Path, Func<JsonNode?, bool> Valid)[] fields) =>
    fields.Where(field => !field.Valid(field.Path.Split('.').Aggregate(body, (node, name) => node is JsonObject parent ? parent[name] : null)))
        .ToDictionary(field => field.Path, _ => new[] { "is missing or malformed" });

static bool IsText(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) && !string.IsNullOrWhiteSpace(text);

static bool IsGuid(JsonNode? node) => node is JsonValue value && value.TryGetValue(out Guid _);

static Version NumericVersion(string version) => Version.Parse(version.Split('-', '+')[0]);

sealed record Release(Guid Id, string Version, string Channel, string Ring, string PackageFile, string Sha256, long SizeBytes, HashSet<Guid> Devices);

sealed record Device(Guid AssetId, DateTimeOffset LastObservedAt, string AgentVersion);
