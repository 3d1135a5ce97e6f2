/*
 * Shared test helpers. One launches the built agent as a child process pointed at a temporary data
 * folder and a sample Windows host file. One serves HTTP on loopback, recording each request and
 * answering through a caller's delegate. One holds an Ed25519 key that yields a trust bundle and
 * release documents signed with it. Test parallelization is off for the whole assembly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelroNo.Agent.Tests;

/// <summary>Starts the built agent as a user would, with its data folder and the sample Windows host.</summary>
internal static class AgentProcess
{
    public static Process Start(string dataDirectory, params string[] args)
    {
        // Uses the dotnet host named by DOTNET_HOST_PATH when it is set, else dotnet from the
        // path. All three streams are redirected, so the caller must write, close and read them.
        ProcessStartInfo start = new(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VelroNo.Agent.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        // These variables point the agent at the given data folder and at the sample host
        // description.
        start.Environment["VELRONO_AGENT_DATA_DIR"] = dataDirectory;
        start.Environment["VELRONO_WINDOWS_HOST"] = Path.Combine(AppContext.BaseDirectory, "sample-host.json");
        start.Environment["SystemDrive"] = "C:";
        return Process.Start(start)!;
    }

    public static async Task<(int ExitCode, string Output, string Error)> RunAsync(string dataDirectory, string input, params string[] args)
    {
        using Process process = Start(dataDirectory, args);
        await process.StandardInput.WriteAsync(input);
        // Closing standard input marks the end of the scripted answers, so a read for more input
        // returns instead of waiting.
        process.StandardInput.Close();
        // Both reads start before the wait, so a child that fills an output pipe cannot block
        // while nothing drains it.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(60));
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await output, await error);
    }

    /// <summary>A data folder holding settings for the given endpoint and a stored credential.</summary>
    public static string Configured(Uri endpoint)
    {
        string data = Directory.CreateTempSubdirectory("agent-").FullName;
        AgentPaths paths = new(data);
        // Uses interval 60 and the credential device-token, so the returned folder loads through
        // AgentSettings.Load.
        AgentSettings.Validate(endpoint.AbsoluteUri, 60).Save(paths);
        new CredentialStore(paths).Write("device-token");
        return data;
    }
}

internal sealed record PeerRequest(Uri Url, string? Authorization, string Body);

/// <summary>An HTTP peer on loopback that records each request and answers through a handler.</summary>
internal sealed class LoopbackPeer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<PeerRequest, (int Status, string Body)> _handler;

    public LoopbackPeer(Func<PeerRequest, (int Status, string Body)> handler)
    {
        _handler = handler;
        // Binding port 0 lets the operating system pick a free loopback port, which is released
        // and then claimed by the HttpListener.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.AbsoluteUri);
        _listener.Start();
        // The serving loop runs on the thread pool, and the constructor returns while it waits for
        // the first request.
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseUri { get; }
    public Uri IngestUri => new(BaseUri, "api/v1/inventory/ingest");
    public List<PeerRequest> Requests { get; } = [];

    /// <summary>
    /// Requests grows on the serving thread, so reads take the same lock. The result is an array
    /// copy of the requests whose path ends with pathEnd, compared ordinally.
    /// </summary>
    public PeerRequest[] To(string pathEnd)
    {
        lock (Requests) return Requests.Where(request => request.Url.AbsolutePath.EndsWith(pathEnd, StringComparison.Ordinal)).ToArray();
    }

    /// <summary>A server that accepts every report and has no update for the device.</summary>
    public static LoopbackPeer AcceptingInventory() => new(request => request.Url.AbsolutePath.EndsWith("/ingest")
        ? Accepted(request)
        : (200, TestRelease.Eligibility(false, "up_to_date", null)));

    /// <summary>An accepted-report answer for the device that the report names.</summary>
    public static (int, string) Accepted(PeerRequest request) => (200, new JsonObject
    {
        ["data"] = new JsonObject
        {
            ["asset_id"] = "0bfa183f-e873-48ec-ad95-d3512805036c",
            ["device_id"] = JsonNode.Parse(request.Body)!["device_id"]!.GetValue<string>(),
            ["created"] = true,
            ["stale"] = false,
            ["reported_at"] = "2026-12-13T10:00:00Z",
        },
    }.ToJsonString());

    /// <summary>
    /// Handles one request at a time. Closing the listener in Dispose makes GetContextAsync throw,
    /// which ends the loop.
    /// </summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using StreamReader reader = new(context.Request.InputStream);
            PeerRequest request = new(context.Request.Url!, context.Request.Headers["Authorization"], await reader.ReadToEndAsync());
            // The request is recorded before the handler answers, so counts include it even when
            // the reply is an error status.
            lock (Requests) Requests.Add(request);
            (int status, string body) = _handler(request);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>A signing key, its trust bundle and release documents signed with it.</summary>
internal sealed class TestRelease
{
    /// <summary>
    /// Makes a new key for each instance, so a bundle from one TestRelease does not verify
    /// documents from another.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _key = new(new SecureRandom());

    /// <summary>
    /// rollout_ring is pilot only when a release is given, and the next check is set 3600 seconds
    /// out.
    /// </summary>
    public static string Eligibility(bool eligible, string reason, JsonObject? release) => new JsonObject
    {
        ["data"] = new JsonObject { ["eligible"] = eligible, ["reason"] = reason, ["rollout_ring"] = release is null ? null : "pilot", ["release"] = release },
        ["meta"] = new JsonObject { ["api_version"] = "v1", ["check_after_seconds"] = 3600 },
    }.ToJsonString();

    /// <summary>
    /// Lists the public key under keyId. Document always signs under test-key, so any other keyId
    /// yields a bundle that does not vouch for its releases.
    /// </summary>
    public string TrustJson(string keyId = "test-key") => new JsonObject
    {
        ["schema"] = 1,
        ["keys"] = new JsonObject { [keyId] = Convert.ToBase64String(_key.GeneratePublicKey().GetEncoded()) },
        ["allowed_hosts"] = new JsonArray("127.0.0.1"),
    }.ToJsonString();

    public AgentReleaseTrust Trust(string keyId = "test-key")
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, TrustJson(keyId));
        return AgentReleaseTrust.Load(path);
    }

    /// <summary>The release document; change, when given, alters the manifest before it is signed.</summary>
    public JsonObject Document(Uri packageUri, byte[] package, Action<JsonObject>? change = null)
    {
        JsonObject manifest = new()
        {
            ["release_id"] = "6d2aa7da-32b7-46cd-8d09-ece2a29d8ab4",
            ["version"] = "1.1.0",
            ["platform"] = "windows",
            ["architecture"] = "x64",
            ["channel"] = "stable",
            ["package_url"] = packageUri.AbsoluteUri,
            ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(package)),
            ["size_bytes"] = package.Length,
        };
        // The copy is taken before change runs, so change alters only the signed canonical text
        // while the document's own fields keep the original values.
        JsonObject document = (JsonObject)manifest.DeepClone();
        change?.Invoke(manifest);
        // The signature covers the UTF-8 bytes of this exact string, which is also sent as
        // canonical_manifest.
        string canonical = manifest.ToJsonString();
        byte[] payload = Encoding.UTF8.GetBytes(canonical);
        Ed25519Signer signer = new();
        signer.Init(true, _key);
        signer.BlockUpdate(payload, 0, payload.Length);
        document["canonical_manifest"] = canonical;
        document["signature_key_id"] = "test-key";
        document["signature"] = Convert.ToBase64String(signer.GenerateSignature());
        return document;
    }

    public AgentUpdateRelease Release(Uri packageUri, byte[] package)
    {
        // Builds the typed release from an unchanged document, so its hash and size match package.
        JsonObject document = Document(packageUri, package);
        return new AgentUpdateRelease(Guid.Parse((string)document["release_id"]!), "1.1.0", "windows", "x64", "stable", packageUri,
            (string)document["sha256"]!, package.Length, (string)document["canonical_manifest"]!, "test-key", (string)document["signature"]!);
    }
}
