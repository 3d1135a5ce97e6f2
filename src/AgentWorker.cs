/*
 * Runs the inventory cycle either once or repeatedly, pausing IntervalMinutes between cycles, and
 * in one-shot mode turns the cycle outcome into the process exit code and stops the host. Each
 * cycle loads the device identity, collects a report, reads the stored credential and submits the
 * report, retrying transient errors on a fixed schedule. It then runs an update eligibility check
 * if the state store says one is due, handing an eligible release to the package cache. Cycle
 * failures are logged with numbered event IDs and become a false result rather than an exception.
 */
using Microsoft.Extensions.Hosting;

namespace VelroNo.Agent;

internal sealed class AgentWorker : BackgroundService
{
    /// <summary>
    /// These are the delays before the second, third and fourth submission attempts, so three
    /// entries give four attempts in all.
    /// </summary>
    private static readonly TimeSpan[] RetrySchedule = [TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(90)];
    private readonly AgentSettings _settings;
    private readonly DeviceIdentityStore _identityStore;
    private readonly CredentialStore _credentialStore;
    private readonly IInventoryCollector _inventoryCollector;
    private readonly AssetIngestionClient _ingestionClient;
    private readonly AgentUpdateClient _updateClient;
    private readonly AgentPackageCache _packageCache;
    private readonly AgentUpdateStateStore _updateState;
    private readonly IRetryDelay _retryDelay;
    private readonly AgentLog _log;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly AgentRunMode _runMode;

    public AgentWorker(
        AgentSettings settings,
        DeviceIdentityStore identityStore,
        CredentialStore credentialStore,
        IInventoryCollector inventoryCollector,
        AssetIngestionClient ingestionClient,
        AgentUpdateClient updateClient,
        AgentPackageCache packageCache,
        AgentUpdateStateStore updateState,
        IRetryDelay retryDelay,
        AgentLog log,
        IHostApplicationLifetime lifetime,
        AgentRunMode runMode)
    {
        _settings = settings;
        _identityStore = identityStore;
        _credentialStore = credentialStore;
        _inventoryCollector = inventoryCollector;
        _ingestionClient = ingestionClient;
        _updateClient = updateClient;
        _packageCache = packageCache;
        _updateState = updateState;
        _retryDelay = retryDelay;
        _log = log;
        _lifetime = lifetime;
        _runMode = runMode;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.Information($"VelroNo Agent started; interval {_settings.IntervalMinutes} minutes.", 1000);
        do
        {
            var succeeded = await RunCycleAsync(stoppingToken);
            // In one-shot mode a failed cycle sets exit code 1; a successful cycle leaves ExitCode
            // untouched.
            if (_runMode.RunOnce && !succeeded)
            {
                _runMode.ExitCode = 1;
            }

            if (_runMode.RunOnce)
            {
                break;
            }

            // Cancellation during this wait ends the loop through the delay's exception rather
            // than through the while condition.
            await Task.Delay(TimeSpan.FromMinutes(_settings.IntervalMinutes), stoppingToken);
        }
        while (!stoppingToken.IsCancellationRequested);

        if (_runMode.RunOnce)
        {
            // Only one-shot mode stops the host itself, so the process exits after its single
            // cycle.
            _lifetime.StopApplication();
        }
    }

    /// <summary>
    /// Returns true only when the report is accepted. Failures caught inside the update check's try
    /// block do not change that result.
    /// </summary>
    internal async Task<bool> RunCycleAsync(CancellationToken cancellationToken)
    {
        try
        {
            var deviceId = _identityStore.GetOrCreate();
            var report = _inventoryCollector.Collect(deviceId, _settings.IntervalMinutes);
            var token = _credentialStore.Read();

            IngestionResult? result = null;
            // Trace: attempt 0 fails transiently and waits 10 s, attempt 1 waits 30 s, and attempt
            // 2 waits 90 s. On attempt 3 the exception filter fails, so the exception reaches the
            // outer catches.
            for (var attempt = 0; attempt <= RetrySchedule.Length; attempt++)
            {
                try
                {
                    result = await _ingestionClient.IngestAsync(report, token, cancellationToken);
                    break;
                }
                catch (Exception exception) when (IsTransient(exception) && attempt < RetrySchedule.Length)
                {
                    var delay = RetrySchedule[attempt];
                    _log.Warning($"Inventory submission attempt {attempt + 1} failed transiently; retrying in {(int)delay.TotalSeconds} seconds.", 2001);
                    await _retryDelay.WaitAsync(delay, cancellationToken);
                }
            }

            // Covers the case where the loop ends without a result and turns it into a transient
            // ingestion failure, which is logged under 3003.
            if (result is null)
            {
                throw new TransientIngestionException("Inventory submission exhausted its retry allowance.");
            }

            _log.Information($"Inventory accepted for asset {result.AssetId:D}; created={result.Created}; stale={result.Stale}.", 1001);

            // The update check reuses the same device ID and token, and it runs only after the
            // inventory is accepted.
            await CheckUpdateIfDueAsync(deviceId, token, cancellationToken);
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation by the caller ends the cycle quietly as a failure. An
            // OperationCanceledException raised while the token is not cancelled falls through to
            // the general catch instead.
            return false;
        }
        catch (AgentAuthenticationException exception)
        {
            // The event IDs are 3001 for authentication errors, 3002 for a rejected report and
            // 3003 for anything else; 3003 logs the exception type name along with the message.
            _log.Error(exception.Message, 3001);
            return false;
        }
        catch (AgentReportRejectedException exception)
        {
            _log.Error(exception.Message, 3002);
            return false;
        }
        catch (Exception exception)
        {
            _log.Error("Inventory cycle failed: " + exception.GetType().Name + ": " + exception.Message, 3003);
            return false;
        }
    }

    private async Task CheckUpdateIfDueAsync(Guid deviceId, string token, CancellationToken cancellationToken)
    {
        // Skips the whole check, including network calls, until the stored next-check time has
        // passed. This state read sits outside the try, so its non-JSON failures reach the catches
        // in RunCycleAsync.
        if (!_updateState.IsDue(DateTimeOffset.UtcNow)) return;
        try
        {
            var result = await _updateClient.CheckAsync(deviceId, token, cancellationToken);
            // Recording comes before the eligibility test, so even an ineligible result schedules
            // the next check from CheckAfterSeconds.
            _updateState.Record(result, DateTimeOffset.UtcNow);
            if (!result.Eligible)
            {
                _log.Information("Agent update metadata is not eligible; reason=" + result.Reason + ".", 1101);
                return;
            }

            // Release is assumed to be non-null whenever Eligible is true.
            var cacheResult = await _packageCache.AcquireAsync(result.Release!, cancellationToken);
            _log.Information(
                $"Agent update {result.Release!.Version} passed independent signature, size and SHA-256 verification and is {(cacheResult.Downloaded ? "downloaded" : "present")} in the protected cache; it was not installed or executed.",
                1100);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (TransientAgentUpdateException exception)
        {
            // Transient update failures retry after one hour, while the known failure types and
            // any other exception wait six hours.
            _updateState.Defer(DateTimeOffset.UtcNow, TimeSpan.FromHours(1));
            _log.Warning(exception.Message, 2100);
        }
        catch (Exception exception) when (exception is AgentUpdateAuthenticationException or AgentUpdateResponseException or AgentUpdateTrustException or AgentPackageValidationException)
        {
            _updateState.Defer(DateTimeOffset.UtcNow, TimeSpan.FromHours(6));
            _log.Warning(exception.Message, 2101);
        }
        catch (Exception exception)
        {
            _updateState.Defer(DateTimeOffset.UtcNow, TimeSpan.FromHours(6));
            // Unknown exceptions log only their type name, not their message, under the same event
            // ID 2101.
            _log.Warning("Update eligibility metadata could not be safely processed (" + exception.GetType().Name + ").", 2101);
        }
    }

    /// <summary>
    /// Only these three types are retried; any other exception leaves the retry loop the first time
    /// it occurs.
    /// </summary>
    private static bool IsTransient(Exception exception) =>
        exception is HttpRequestException or TransientIngestionException or TaskCanceledException;
}
