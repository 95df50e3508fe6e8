/*
 * The update worker. Its data directory holds its settings (updater.json: the node's install
 * folder and health address) and the requests: request.json is queued, request.claimed.json is
 * taken from the queue, and request.pending.json is the last one handed to the runner. At start
 * it decides from these, the pending request's receipt and its lock what to do; then, until
 * cancelled, it runs each queued request.
 */
using System.Text.Json;

namespace IxvoVikUpdater;

public static class UpdateWorker
{
    private sealed record Settings(string InstallFolder, string HealthAddress);

    public static async Task Run(string dataDirectory, CancellationToken token)
    {
        var settings = Read<Settings>(Path.Combine(dataDirectory, "updater.json"));
        var host = new NodeProcessHost(settings.InstallFolder, settings.HealthAddress);
        var runner = new UpdateInstallRunner(host);
        string queued = Path.Combine(dataDirectory, "request.json"), claimed = Path.Combine(dataDirectory, "request.claimed.json"), pending = Path.Combine(dataDirectory, "request.pending.json");

        var request = File.Exists(pending) ? Read<UpdateInstallRequest>(pending) : null;
        var receipt = request != null && File.Exists(request.Result) ? Read<UpdateInstallReceipt>(request.Result) : null;
        if (receipt?.ReleaseId != request?.ReleaseId) receipt = null;
        var action = UpdateWorkerStartup.Decide(File.Exists(queued), File.Exists(claimed), request != null, receipt != null,
            receipt is { Success: true } or { RolledBack: true } or { ApplicationUnchanged: true },
            request != null && File.Exists(request.Lock), receipt?.RecoveryAttempted == true);
        if (action == WorkerStartupAction.RecoverPending) await runner.Run(request! with { RecoverOnly = true });
        else if (action == WorkerStartupAction.StartNode) await host.Start();
        else if (action == WorkerStartupAction.NeedsAttention)
            Console.Error.WriteLine(receipt != null
                ? $"Update {request!.ReleaseId} needs attention: its recovery did not leave a safe result ({receipt.Message}). The node stays stopped."
                : "An update lock without a safe pending result needs attention. The node stays stopped.");

        while (!token.IsCancellationRequested)
        {
            if (!File.Exists(claimed) && File.Exists(queued)) File.Move(queued, claimed);
            if (File.Exists(claimed))
            {
                request = Read<UpdateInstallRequest>(claimed);
                File.Move(claimed, pending, true);
                await runner.Run(request);
            }
            else await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(1), token));
        }
    }

    private static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonSerializerOptions.Web) ?? throw new InvalidDataException(path + " is empty.");
}
