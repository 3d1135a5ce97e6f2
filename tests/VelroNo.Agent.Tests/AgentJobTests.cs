/*
 * Starts the built agent as a child process for each command and checks its exit code, console
 * output, saved files and the requests a loopback peer received. xUnit creates a new instance for
 * each test, so every test gets a fresh TestRelease. The constructor writes that release's trust
 * JSON into the test output folder before the test runs. Each test works in its own temporary data
 * folder.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace VelroNo.Agent.Tests;

/// <summary>Each job started as its users start it: the built agent with its arguments.</summary>
public sealed class AgentJobTests
{
    /// <summary>
    /// This https endpoint is only saved by the configure test and is never contacted.
    /// </summary>
    private const string Endpoint = "https://inventory.example/api/v1/inventory/ingest";
    private readonly TestRelease _release = new();

    public AgentJobTests() => File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "release-trust.json"), _release.TrustJson());

    /// <summary>
    /// A fresh folder per call keeps tests from seeing each other's settings, credential or device
    /// identifier.
    /// </summary>
    private static string NewDataDirectory() => Directory.CreateTempSubdirectory("agent-").FullName;

    [Fact]
    public async Task Configure_SavesSettingsAndCredential_AndRefusesABlankCredential()
    {
        string data = NewDataDirectory();
        AgentPaths paths = new(data);

        // Standard input holds only spaces and a newline, so the trimmed credential is empty and
        // configure must fail before writing either file.
        var blank = await AgentProcess.RunAsync(data, "  \n", "configure", Endpoint, "60");
        Assert.Equal(1, blank.ExitCode);
        Assert.Contains("Ingestion credential must not be empty.", blank.Error);
        Assert.False(File.Exists(paths.SettingsFile) || File.Exists(paths.CredentialFile));

        var saved = await AgentProcess.RunAsync(data, "ingest-secret\n", "configure", Endpoint, "60");
        Assert.Equal(0, saved.ExitCode);
        Assert.Contains("interval 60 minutes", saved.Output);
        // The credential is read from standard input, and neither output stream may echo it back.
        Assert.DoesNotContain("ingest-secret", saved.Output + saved.Error);
        AgentSettings settings = AgentSettings.Load(paths);
        Assert.Equal(new Uri(Endpoint), settings.Endpoint);
        Assert.Equal(60, settings.IntervalMinutes);
        Assert.Equal("ingest-secret", new CredentialStore(paths).Read());
    }

    [Fact]
    public async Task Enroll_SavesTheIssuedCredential_AndAWrongTokenSavesNothing()
    {
        using LoopbackPeer peer = new(request => request.Authorization != "Bearer enroll-me" ? (401, "{}") : (200, new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["device_id"] = JsonNode.Parse(request.Body)!["device_id"]!.GetValue<string>(),
                ["ingestion_token"] = "issued-token",
                ["ingest_endpoint"] = new Uri(request.Url, "ingest").AbsoluteUri,
                ["replaced"] = true,
            },
        }.ToJsonString()));
        string data = NewDataDirectory();
        AgentPaths paths = new(data);

        // The peer answers 401 unless the bearer is "enroll-me", so this run must fail and save
        // neither file.
        var refused = await AgentProcess.RunAsync(data, "wrong\n", "enroll", peer.IngestUri.AbsoluteUri);
        Assert.Equal(1, refused.ExitCode);
        Assert.Contains("enrollment credential was rejected", refused.Error);
        Assert.False(File.Exists(paths.CredentialFile) || File.Exists(paths.SettingsFile));

        var enrolled = await AgentProcess.RunAsync(data, "enroll-me\n", "enroll", peer.IngestUri.AbsoluteUri);
        Assert.Equal(0, enrolled.ExitCode);
        // GetOrCreate now reads back the identifier that the agent saved, which is also the one
        // the peer echoed.
        Guid deviceId = new DeviceIdentityStore(paths).GetOrCreate();
        Assert.Contains($"Enrolled device {deviceId:D}; an earlier enrollment was replaced.", enrolled.Output);
        Assert.DoesNotContain("issued-token", enrolled.Output);
        Assert.Equal("issued-token", new CredentialStore(paths).Read());
        // No interval argument was given, so the ParseSettings default of 360 minutes is saved.
        Assert.Equal(360, AgentSettings.Load(paths).IntervalMinutes);
        // [^1] takes the last enroll request, which is the accepted one.
        JsonNode sent = JsonNode.Parse(peer.To("/api/v1/inventory/enroll")[^1].Body)!;
        Assert.Equal(deviceId.ToString("D"), (string?)sent["device_id"]);
        Assert.Equal("1.0.0", (string?)sent["agent"]!["version"]);
    }

    [Fact]
    public async Task CheckUpdate_VerifiesAndCachesTheApprovedPackage_AndKeepsItOnTheNextRun()
    {
        // The peer serves these bytes at /packages/agent.msi and answers every other path with an
        // approved eligibility reply. That reply's release document is built by the test release
        // from the package URL and these same bytes.
        const string package = "signed package bytes";
        using LoopbackPeer peer = new(request => request.Url.AbsolutePath == "/packages/agent.msi"
            ? (200, package)
            : (200, TestRelease.Eligibility(true, "approved_target", _release.Document(new Uri(request.Url, "/packages/agent.msi"), Encoding.UTF8.GetBytes(package)))));
        string data = AgentProcess.Configured(peer.IngestUri);

        var first = await AgentProcess.RunAsync(data, "", "check-update");
        Assert.Equal(0, first.ExitCode);
        Assert.Contains("Update eligibility: ELIGIBLE", first.Output);
        Assert.Contains("Approved version: 1.1.0", first.Output);
        Assert.Contains("Rollout ring: pilot", first.Output);
        Assert.Contains("Verified package downloaded to the protected cache.", first.Output);
        // Single() requires the updates folder to hold only the finished package, with no partial
        // file left beside it.
        Assert.Equal(package, File.ReadAllText(Directory.GetFiles(Path.Combine(data, "updates")).Single()));
        Assert.Equal("1.1.0", (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(data, "update-state.json")))!["version"]);
        Assert.Equal("Bearer device-token", peer.To("/api/v1/agent-updates/eligibility")[0].Authorization);

        // On the second run the cached file already has the expected size and hash, so the package
        // path is requested only once across both runs.
        var second = await AgentProcess.RunAsync(data, "", "check-update");
        Assert.Equal(0, second.ExitCode);
        Assert.Contains("Verified package is already present in the protected cache.", second.Output);
        Assert.Single(peer.To("/packages/agent.msi"));
    }

    [Fact]
    public async Task RunOnce_SubmitsTheHostInventory_ThenChecksForAnUpdate()
    {
        using LoopbackPeer peer = LoopbackPeer.AcceptingInventory();
        string data = AgentProcess.Configured(peer.IngestUri);

        var result = await AgentProcess.RunAsync(data, "", "run-once");

        Assert.Equal(0, result.ExitCode);
        string log = File.ReadAllText(Path.Combine(data, "logs", "agent.log"));
        Assert.Contains("INFO 1001 Inventory accepted for asset 0bfa183f-e873-48ec-ad95-d3512805036c; created=True", log);
        Assert.Contains("INFO 1101 Agent update metadata is not eligible; reason=up_to_date.", log);
        PeerRequest ingest = Assert.Single(peer.To("/ingest"));
        Assert.Equal("Bearer device-token", ingest.Authorization);
        JsonNode report = JsonNode.Parse(ingest.Body)!;
        Assert.Equal("laptop", (string?)report["device"]!["device_type"]);
        Assert.Equal("Contoso Ltd.", (string?)report["device"]!["manufacturer"]);
        // 17179869184 bytes is 16 GiB (16 × 1073741824).
        Assert.Equal(17179869184, (long)report["hardware"]!["memory_bytes"]!);
        Assert.Equal(["Contoso Office", "Fabrikam Notes"], report["software"]!.AsArray().Select(item => (string)item!["name"]!));
        Assert.Equal("protected", (string?)report["security_posture"]!["bitlocker_status"]);
        Assert.Equal("2026-12-12T05:15:00+00:00", (string?)report["security_posture"]!["antivirus_signature_updated_at"]);
        Assert.Equal("KB5032190", (string?)report["security_posture"]!["latest_hotfix_id"]);
        Assert.Equal(["battery", "disk", "graphics", "monitor"], report["hardware_components"]!.AsArray().Select(item => (string)item!["category"]!));
        Assert.Equal("2026-12-12T07:45:10+00:00", (string?)report["update_compliance"]!["last_scan_at"]);
    }

    [Fact]
    public async Task NoArguments_ReportsAtStartAndRunsUntilStopped()
    {
        using LoopbackPeer peer = LoopbackPeer.AcceptingInventory();
        string data = AgentProcess.Configured(peer.IngestUri);

        using Process agent = AgentProcess.Start(data);
        // Polls up to 300 times at 100 ms, about 30 seconds, until the first cycle reaches the
        // eligibility check. It then waits half a second more, so a second ingest would show up if
        // the agent reported again at once.
        for (int wait = 0; wait < 300 && peer.To("/eligibility").Length == 0; wait++) await Task.Delay(100);
        await Task.Delay(500);

        // Only the report sent at start is expected, and the agent must still be running, waiting
        // for its next interval.
        Assert.Single(peer.To("/ingest"));
        Assert.False(agent.HasExited);
        // SIGTERM is sent through sh. The agent must then stop within 30 seconds and exit with
        // code 0.
        using (Process stop = Process.Start("sh", ["-c", $"kill -TERM {agent.Id}"])!) await stop.WaitForExitAsync();
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(30));
        await agent.WaitForExitAsync(timeout.Token);
        Assert.Equal(0, agent.ExitCode);
        Assert.Contains("INFO 1000 VelroNo Agent started; interval 60 minutes.", File.ReadAllText(Path.Combine(data, "logs", "agent.log")));
    }

    [Fact]
    public async Task AnUnknownCommand_PrintsTheErrorAndExitsWithOne()
    {
        // "inventory" is not a supported command, so the agent writes the exception type and
        // message to standard error and exits with 1.
        var result = await AgentProcess.RunAsync(NewDataDirectory(), "", "inventory");

        Assert.Equal(1, result.ExitCode);
        Assert.Contains("VelroNo Agent failed: ArgumentException: Supported commands are", result.Error);
    }
}
