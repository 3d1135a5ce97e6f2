/*
 * Runs one agent cycle against a loopback server that answers reports with scripted statuses. It
 * checks which failures are retried, how long each wait is, what is logged, and that the update
 * check happens only after a report is accepted. A second test feeds the enrollment client
 * scripted answers and checks which exception each one raises. Retry waits go to a recorder, so no
 * test sleeps.
 */
using System.Text.Json.Nodes;

namespace VelroNo.Agent.Tests;

public sealed class CycleRuleTests
{
    /// <summary>
    /// Stands in for the retry wait: it notes each requested delay and completes at once.
    /// </summary>
    private sealed class RecordedDelays : IRetryDelay
    {
        public List<TimeSpan> Delays { get; } = [];

        public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            Delays.Add(delay);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A 503 then a 429 succeeds on the third try after waits of 10 and 30 seconds. Four 503s give
    /// up, with each wait tripled: 10, 30, 90. A 401 or a 422 is not retried. For the 422, the log
    /// names device.hostname and leaves out the malformed key bad field!.
    /// </summary>
    [Theory]
    [InlineData(new[] { 503, 429, 200 }, true, "INFO 1001", 3, new[] { 10, 30 })]
    [InlineData(new[] { 503, 503, 503, 503 }, false, "ERROR 3003", 4, new[] { 10, 30, 90 })]
    [InlineData(new[] { 401 }, false, "ERROR 3001 The configured VelroNo ingestion credential was rejected", 1, new int[0])]
    [InlineData(new[] { 422 }, false, "ERROR 3002 VelroNo rejected the inventory report with HTTP 422. Validation fields: device.hostname.", 1, new int[0])]
    public async Task ACycleRetriesOnlyTransientFailures(int[] statuses, bool succeeded, string logged, int attempts, int[] delaySeconds)
    {
        // Counts ingest requests to pick each status. The error branch reads statuses[answered -
        // 1] because the increment has already happened. Requests to other paths get a no-update
        // eligibility answer.
        int answered = 0;
        using LoopbackPeer peer = new(request => !request.Url.AbsolutePath.EndsWith("/ingest")
            ? (200, TestRelease.Eligibility(false, "up_to_date", null))
            : statuses[answered++] == 200 ? LoopbackPeer.Accepted(request)
            : (statuses[answered - 1], "{\"errors\":{\"device.hostname\":[\"missing\"],\"bad field!\":[\"x\"]}}"));
        string data = AgentProcess.Configured(peer.IngestUri);
        AgentPaths paths = new(data);
        AgentSettings settings = AgentSettings.Load(paths);
        RecordedDelays delays = new();
        HttpClient http = new();
        AgentWorker worker = new(settings, new DeviceIdentityStore(paths), new CredentialStore(paths), new WindowsInventoryCollector(),
            new AssetIngestionClient(http, settings), new AgentUpdateClient(http, settings), new AgentPackageCache(http, paths, new TestRelease().Trust()),
            new AgentUpdateStateStore(paths), delays, new AgentLog(paths), null!, new AgentRunMode(true));

        Assert.Equal(succeeded, await worker.RunCycleAsync(CancellationToken.None));

        Assert.Contains(logged, File.ReadAllText(paths.LogFile));
        Assert.Equal(attempts, peer.To("/ingest").Length);
        Assert.Equal(delaySeconds, delays.Delays.Select(delay => (int)delay.TotalSeconds));
        Assert.Equal(succeeded ? 1 : 0, peer.To("/eligibility").Length);
    }

    /// <summary>
    /// A 200 answer naming another device id, or an ingest endpoint on another host, is refused as
    /// bad data. Otherwise the handler echoes the request's device id and points at the loopback
    /// ingest path.
    /// </summary>
    [Theory]
    [InlineData(200, "device", typeof(InvalidDataException))]
    [InlineData(200, "endpoint", typeof(InvalidDataException))]
    [InlineData(409, "", typeof(EnrollmentRejectedException))]
    [InlineData(503, "", typeof(EnrollmentTransientException))]
    public async Task AnEnrollmentAnswerIsRefused_WhenItIsNotForThisDeviceAndEndpoint(int status, string foreign, Type refusal)
    {
        using LoopbackPeer peer = new(request => (status, new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["device_id"] = foreign == "device" ? Guid.NewGuid().ToString() : JsonNode.Parse(request.Body)!["device_id"]!.GetValue<string>(),
                ["ingestion_token"] = "issued-token",
                ["ingest_endpoint"] = foreign == "endpoint" ? "https://elsewhere.example/api/v1/inventory/ingest" : new Uri(request.Url, "ingest").AbsoluteUri,
                ["replaced"] = false,
            },
        }.ToJsonString()));

        Exception exception = await Record.ExceptionAsync(() => new AssetEnrollmentClient(new HttpClient())
            .EnrollAsync(peer.IngestUri, Guid.NewGuid(), "1.0.0", "host", "enroll-me", CancellationToken.None));

        Assert.IsType(refusal, exception);
    }
}
