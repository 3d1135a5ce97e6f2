/*
 * Looks at the first command-line argument and either runs a one-shot console command (configure,
 * enroll, check-update) or starts the hosted agent, which runs as a Windows service or, with the
 * single "run-once" argument, for one pass. In host mode it loads settings once and registers them
 * as singletons, together with the path, identity, credential, log, update-state and release-trust
 * objects. It also sets up three typed HTTP clients that share a version-tagged User-Agent. The
 * exit code is read from the shared AgentRunMode instance after the host stops. Any exception from
 * setup or the host is printed to standard error and becomes exit code 1.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace VelroNo.Agent;

internal static class Program
{
    internal static readonly string AgentVersion = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static async Task<int> Main(string[] args)
    {
        try
        {
            AgentPaths paths = new();

            // Command names match case-insensitively; any arguments after the command word are
            // passed on for the command to check.
            if (args.Length != 0 && string.Equals(args[0], "configure", StringComparison.OrdinalIgnoreCase))
            {
                return ConfigurationCommand.Run(args, paths);
            }

            if (args.Length != 0 && string.Equals(args[0], "enroll", StringComparison.OrdinalIgnoreCase))
            {
                return await EnrollmentCommand.RunAsync(args, paths);
            }

            if (args.Length != 0 && string.Equals(args[0], "check-update", StringComparison.OrdinalIgnoreCase))
            {
                return await UpdateCheckCommand.RunAsync(args, paths);
            }

            // "run-once" is accepted only as the sole argument, so "run-once extra" or an unknown
            // first word reaches the ArgumentException and exits with 1.
            bool runOnce = args.Length == 1 && string.Equals(args[0], "run-once", StringComparison.OrdinalIgnoreCase);
            if (args.Length != 0 && !runOnce)
            {
                throw new ArgumentException("Supported commands are 'configure', 'enroll', 'check-update' and 'run-once'.");
            }

            // Settings are loaded before the host is built, so a load failure goes through the
            // catch below before the service starts.
            AgentSettings settings = AgentSettings.Load(paths);
            HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddWindowsService(options => options.ServiceName = "VelroNoAgent");
            builder.Services.AddSingleton(paths);
            builder.Services.AddSingleton(settings);
            AgentRunMode runMode = new(runOnce);
            builder.Services.AddSingleton(runMode);
            builder.Services.AddSingleton<DeviceIdentityStore>();
            builder.Services.AddSingleton<CredentialStore>();
            builder.Services.AddSingleton<AgentLog>();
            builder.Services.AddSingleton<AgentUpdateStateStore>();
            // The factory reads the trust file only when AgentReleaseTrust is first resolved.
            builder.Services.AddSingleton(_ => AgentReleaseTrust.Load(paths.ReleaseTrustFile));
            builder.Services.AddSingleton<IInventoryCollector, WindowsInventoryCollector>();
            builder.Services.AddSingleton<IRetryDelay, RetryDelay>();
            builder.Services.AddHttpClient<AssetIngestionClient>(client =>
            {
                client.Timeout = TimeSpan.FromSeconds(45);
                client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("VelroNo-Agent", AgentVersion));
            });
            builder.Services.AddHttpClient<AgentUpdateClient>(client =>
            {
                client.Timeout = TimeSpan.FromSeconds(45);
                client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("VelroNo-Agent", AgentVersion));
            });
            builder.Services.AddHttpClient<AgentPackageCache>(client =>
            {
                client.Timeout = TimeSpan.FromMinutes(15);
                client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("VelroNo-Agent", AgentVersion));
            }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
            builder.Services.AddHostedService<AgentWorker>();

            await builder.Build().RunAsync();
            return runMode.ExitCode;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("VelroNo Agent failed: " + exception.GetType().Name + ": " + exception.Message);
            return 1;
        }
    }
}
