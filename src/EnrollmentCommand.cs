/*
 * Implements the enroll command. It parses the same arguments as configure, prompts for an
 * enrollment token, and sends this device's identifier, version and host name to the server. It
 * then stores the ingestion token the server issued, together with the settings.
 */
using System.Net.Http.Headers;

namespace VelroNo.Agent;

internal static class EnrollmentCommand
{
    public static async Task<int> RunAsync(string[] args, AgentPaths paths)
    {
        AgentSettings settings = ConfigurationCommand.ParseSettings(args);
        string enrollmentToken = ConfigurationCommand.ReadSecret("Enrollment token");
        // The device identifier is saved before the server call, so a refused or repeated
        // enrollment sends the same identifier again.
        Guid deviceId = new DeviceIdentityStore(paths).GetOrCreate();
        using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(45) };
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("VelroNo-Agent", Program.AgentVersion));
        // The enrollment token goes only into this request and is never written to disk.
        EnrollmentResult result = await new AssetEnrollmentClient(http)
            .EnrollAsync(settings.Endpoint, deviceId, Program.AgentVersion, Environment.MachineName, enrollmentToken, CancellationToken.None);
        // Nothing is saved until the server has answered for this device and endpoint.
        new CredentialStore(paths).Write(result.IngestionToken);
        settings.Save(paths);
        Console.WriteLine($"Enrolled device {deviceId:D}" + (result.Replaced ? "; an earlier enrollment was replaced." : "."));
        Console.WriteLine($"Saved settings: endpoint {settings.Endpoint}, interval {settings.IntervalMinutes} minutes.");
        return 0;
    }
}
