/*
 * Picks a startup action for the update worker from a set of flags. Checks that an executable path
 * lies under the staging folder and has the platform's expected file name. Hosts the worker as a
 * Windows service, whose background task runs until the host stops. IUpdateHost declares stop,
 * start and health-check calls.
 */
using System.ServiceProcess;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.InteropServices;

namespace IxvoVikUpdater;

public static class UpdateWorkerStartup
{
    public static WorkerStartupAction Decide(bool queued, bool claimed, bool pending, bool completed, bool safeResult, bool locked, bool recoveryAttempted = false)
    {
        // Queued or claimed work outranks every other flag.
        if (queued || claimed) return WorkerStartupAction.Wait;
        if (pending && !completed) return WorkerStartupAction.RecoverPending;
        // A completed but unsafe pending result gets one recovery, then needs attention.
        if (pending && completed && !safeResult)
            return recoveryAttempted ? WorkerStartupAction.NeedsAttention : WorkerStartupAction.RecoverPending;
        // A lock needs attention unless a safe pending result accounts for it: locked, pending,
        // completed and safe gives StartNode.
        return locked && !(pending && safeResult)
            ? WorkerStartupAction.NeedsAttention
            : WorkerStartupAction.StartNode;
    }

    public static bool IsExpectedExecutable(string executable, string stagingRoot, bool windows)
    {
        var comparison = windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // The trailing separator stops a sibling such as stage2 from matching root stage.
        var root = Path.GetFullPath(stagingRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var exe = Path.GetFullPath(executable);
        return exe.StartsWith(root, comparison) &&
               Path.GetFileName(exe).Equals(windows ? "IxvoVikUpdater.exe" : "IxvoVikUpdater", comparison);
    }
}

public enum WorkerStartupAction { Wait, RecoverPending, StartNode, NeedsAttention }

public static class WindowsWorkerService
{
    public static async Task Run(string dataDirectory)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The update worker service requires Windows.");
        using var host = Host.CreateDefaultBuilder()
            .UseWindowsService(options => options.ServiceName = "IxvoVikUpdateWorker")
            .ConfigureServices(services => services.AddHostedService(_ => new Worker(dataDirectory)))
            .Build();
        await host.RunAsync();
    }

    private sealed class Worker(string dataDirectory) : BackgroundService
    {
        /// <summary>
        /// Passing the host's stopping token lets a service stop cancel the run.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken token) => UpdateWorker.Run(dataDirectory, token);
    }
}

public interface IUpdateHost
{
    Task Stop();
    Task Start();
    Task<bool> Healthy(ExpectedNodeHealth expected, TimeSpan wait);
}
