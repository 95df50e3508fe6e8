/*
 * The update worker's IUpdateHost: runs the installed node as a process from its install folder
 * and asks the node's health address whether it answers with the expected identity, data path
 * and version.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

namespace IxvoVikUpdater;

/// <summary>
/// Starts the node, stops it, and checks its health for the update worker, keeping the started
/// process between calls.
/// </summary>
public sealed class NodeProcessHost(string installFolder, string healthAddress) : IUpdateHost
{
    /// <summary>
    /// Shared by every host. A request running past five seconds ends in TaskCanceledException,
    /// which Healthy retries.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private Process? node;

    public Task Start()
    {
        // A node still running from an earlier Start is kept rather than started twice.
        if (node is { HasExited: false }) return Task.CompletedTask;
        node = Process.Start(new ProcessStartInfo(Path.Combine(installFolder, OperatingSystem.IsWindows() ? "IxvoVikNode.exe" : "IxvoVikNode")) { WorkingDirectory = installFolder });
        return Task.CompletedTask;
    }

    public async Task Stop()
    {
        if (node is not { HasExited: false }) return;
        // Kills the whole process tree and waits, so the node is gone before Stop's task
        // completes.
        node.Kill(true);
        await node.WaitForExitAsync();
    }

    public async Task<bool> Healthy(ExpectedNodeHealth expected, TimeSpan wait)
    {
        var deadline = DateTime.UtcNow + wait;
        // Stops polling once the node process exits, so a crashing node fails without waiting out
        // the deadline.
        while (DateTime.UtcNow < deadline && node is { HasExited: false })
        {
            try
            {
                // The first answer that parses decides: identity, data path and normalized version
                // must all match. A refused connection or error status waits 250 ms and retries,
                // and unreadable JSON fails.
                var answer = await Http.GetFromJsonAsync<ExpectedNodeHealth>(healthAddress, JsonSerializerOptions.Web);
                return answer != null && answer.Identity == expected.Identity && answer.DataPath == expected.DataPath &&
                       UpdateInstallRunner.Normalized(answer.Version) == UpdateInstallRunner.Normalized(expected.Version);
            }
            catch (HttpRequestException) { await Task.Delay(250); }
            catch (TaskCanceledException) { }
            catch (Exception error) when (error is JsonException or InvalidDataException) { return false; }
        }
        return false;
    }
}
