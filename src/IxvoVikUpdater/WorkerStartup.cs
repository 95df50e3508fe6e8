/*
 * Decides what an update worker should do at startup, checks that an executable sits directly or
 * deeper under a staging directory with the expected file name, and runs the worker as a Windows
 * service. Decide checks its flags in a fixed order: queued or claimed work comes first, then an
 * unfinished pending update, then a lock or an unsafe completed result. The hosted service passes
 * the data directory through to UpdateWorker.Run.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace IxvoVikUpdater;

public enum WorkerStartupAction
{
    Wait,
    RecoverPending,
    StartNode,
    NeedsAttention
}

public static class UpdateWorkerStartup
{
    /// <summary>
    /// Example: pending, completed and not safeResult with nothing queued, claimed or locked gives
    /// NeedsAttention; the same with safeResult gives StartNode.
    /// </summary>
    public static WorkerStartupAction Decide(bool queued, bool claimed, bool pending, bool completed, bool safeResult, bool locked)
    {
        if (queued || claimed) return WorkerStartupAction.Wait;
        if (pending && !completed) return WorkerStartupAction.RecoverPending;
        if (locked || (pending && completed && !safeResult)) return WorkerStartupAction.NeedsAttention;
        return WorkerStartupAction.StartNode;
    }

    public static bool IsExpectedExecutable(string executable, string stagingRoot, bool windows)
    {
        var comparison = windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // The trailing separator stops a sibling such as stage2 from matching the prefix for
        // stage.
        var prefix = Path.GetFullPath(stagingRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(executable);
        return fullPath.StartsWith(prefix, comparison) && Path.GetFileName(fullPath).Equals(windows ? "IxvoVikUpdater.exe" : "IxvoVikUpdater", comparison);
    }
}

public static class WindowsWorkerService
{
    private sealed class Worker(string dataDirectory) : Microsoft.Extensions.Hosting.BackgroundService
    {
        protected override Task ExecuteAsync(CancellationToken token) => UpdateWorker.Run(dataDirectory, token);
    }

    public static async Task Run(string dataDirectory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The update worker service requires Windows.");
        using var host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder().UseWindowsService(o => o.ServiceName = "IxvoVikUpdateWorker")
            .ConfigureServices(services => services.AddHostedService(_ => new Worker(dataDirectory))).Build();
        await host.RunAsync();
    }
}
