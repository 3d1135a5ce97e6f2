/*
 * Runs a manual update check outside the service. It loads settings, device identity, credential
 * and release trust, asks the server whether this device may update, records the answer with the
 * current UTC time and prints it. When the answer includes a release, the package is acquired
 * through AgentPackageCache and is never run. One HttpClient, set up like the host's package-cache
 * client with no automatic redirects and a 15-minute timeout, is shared by both calls.
 */
using System.Net.Http.Headers;

namespace VelroNo.Agent;

internal static class UpdateCheckCommand
{
    public static async Task<int> RunAsync(string[] args, AgentPaths paths)
    {
        if (args.Length != 1)
        {
            throw new ArgumentException("The check-update command does not accept arguments.");
        }

        AgentSettings settings = AgentSettings.Load(paths);
        Guid deviceId = new DeviceIdentityStore(paths).GetOrCreate();
        string credential = new CredentialStore(paths).Read();
        AgentReleaseTrust trust = AgentReleaseTrust.Load(paths.ReleaseTrustFile);
        using HttpClientHandler handler = new() { AllowAutoRedirect = false };
        using HttpClient http = new(handler) { Timeout = TimeSpan.FromMinutes(15) };
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("VelroNo-Agent", Program.AgentVersion));
        AgentUpdateEligibilityResult result = await new AgentUpdateClient(http, settings)
            .CheckAsync(deviceId, credential, CancellationToken.None);
        // The result is recorded before anything is printed or downloaded, so it is kept even if
        // the download then fails.
        new AgentUpdateStateStore(paths).Record(result, DateTimeOffset.UtcNow);
        WriteResult(result);
        // A download happens whenever a release is present; an exception from AcquireAsync
        // propagates to Main and gives exit code 1.
        if (result.Release is not null)
        {
            AgentPackageCacheResult cached = await new AgentPackageCache(http, paths, trust)
                .AcquireAsync(result.Release, CancellationToken.None);
            Console.WriteLine(cached.Downloaded
                ? "Verified package downloaded to the protected cache."
                : "Verified package is already present in the protected cache.");
            Console.WriteLine("The cached package was not installed or executed.");
        }

        return 0;
    }

    internal static void WriteResult(AgentUpdateEligibilityResult result)
    {
        Console.WriteLine("Update eligibility: " + (result.Eligible ? "ELIGIBLE" : "NOT ELIGIBLE"));
        Console.WriteLine("Reason: " + result.Reason);
        if (result.Release is not null)
        {
            Console.WriteLine("Approved version: " + result.Release.Version);
            Console.WriteLine("Channel: " + result.Release.Channel);
            Console.WriteLine("Rollout ring: " + result.RolloutRing);
            Console.WriteLine("Server metadata is eligible; independent signature and package verification will run before caching.");
        }
        Console.WriteLine($"Next automatic check: in {result.CheckAfterSeconds / 60} minutes");
    }
}
