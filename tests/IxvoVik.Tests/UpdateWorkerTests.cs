using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using IxvoVikUpdater;

namespace IxvoVik.Tests;

/// <summary>Builds the stand-in node at 1.0.0 and 1.1.0 once for the worker tests.</summary>
public sealed class NodeReleases : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("ixvovik-releases-").FullName;

    public NodeReleases()
    {
        var project = Path.Combine(Repository.Root, "stubs", "IxvoVikNode");
        foreach (var version in new[] { "1.0.0", "1.1.0" })
        {
            var (code, output) = Repository.Dotnet($"build \"{project}\" -c Release -p:Version={version} -o \"{Path.Combine(Root, version)}\"");
            Assert.True(code == 0, output);
        }
    }

    public void Dispose() => Directory.Delete(Root, true);
}

/// <summary>
/// The fixture is built once and shared by every test here; each test instance gets its own root
/// and port.
/// </summary>
public sealed class UpdateWorkerTests(NodeReleases releases) : IClassFixture<NodeReleases>, IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("ixvovik-worker-").FullName;
    private readonly string address = $"http://127.0.0.1:{FreePort()}/";
    private string Install => Path.Combine(root, "install");
    private string Stage => Path.Combine(root, "stage");
    private string Data => Path.Combine(root, "data");

    public void Dispose()
    {
        foreach (var node in Process.GetProcessesByName("IxvoVikNode"))
            if (node.MainModule?.FileName.StartsWith(root) == true) { node.Kill(true); node.WaitForExit(); }
        Directory.Delete(root, true);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private UpdateInstallRequest Prepare(string staged, string version)
    {
        Copy(Path.Combine(releases.Root, "1.0.0"), Install);
        Copy(Path.Combine(releases.Root, staged), Stage);
        // Settings go only into the install. Apply keeps the install's appsettings.json, so the
        // updated node listens on the same address.
        File.WriteAllText(Path.Combine(Install, "appsettings.json"), JsonSerializer.Serialize(new { Identity = "node-1", DataPath = "/photos", Listen = address }));
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "updater.json"), JsonSerializer.Serialize(new { installFolder = Install, healthAddress = address + "health" }));
        // The request's fifth argument is its release id. The receipt goes to Data/receipt.json
        // and the lock to Data/update.lock. Expected health leaves the version null, and the
        // release version is the last argument.
        return new UpdateInstallRequest(Stage, Install, Path.Combine(root, "backup"), Path.Combine(Data, "receipt.json"), "release-1",
            Path.Combine(Data, "update.lock"), new ExpectedNodeHealth("node-1", "/photos", null), version);
    }

    private static void Copy(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var output = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            File.Copy(file, output);
        }
    }

    private async Task<(UpdateInstallReceipt Receipt, string? Version)> RunWorker(UpdateInstallRequest request)
    {
        using var stop = new CancellationTokenSource();
        var worker = UpdateWorker.Run(Data, stop.Token);
        // Waits up to 600 × 100 ms = 60 s for the receipt, ending early if the worker task
        // finishes first.
        for (var waited = 0; !File.Exists(request.Result) && waited < 600 && !worker.IsCompleted; waited++) await Task.Delay(100);
        stop.Cancel();
        // Awaiting after cancelling lets any exception from the worker fail the test.
        await worker;
        var receipt = JsonSerializer.Deserialize<UpdateInstallReceipt>(File.ReadAllText(request.Result), JsonSerializerOptions.Web)!;
        using var http = new HttpClient();
        // Asks the node itself, so the version shown is the one left running after the worker
        // stopped.
        var answer = await http.GetFromJsonAsync<ExpectedNodeHealth>(address, JsonSerializerOptions.Web);
        return (receipt, answer!.Version);
    }

    private void Queue(UpdateInstallRequest request) =>
        File.WriteAllText(Path.Combine(Data, "request.json"), JsonSerializer.Serialize(request, JsonSerializerOptions.Web));

    [Fact]
    public async Task NewerReleaseIsInstalledAndAnswers()
    {
        var request = Prepare("1.1.0", "1.1.0");
        Queue(request);
        var (receipt, version) = await RunWorker(request);
        Assert.True(receipt.Success, receipt.Error);
        Assert.Equal("1.1.0.0", version);
        Assert.False(File.Exists(request.Lock));
    }

    [Fact]
    public async Task FailingReleaseIsRolledBack()
    {
        var request = Prepare("1.1.0", "1.1.0");
        var node = Path.Combine(Stage, "IxvoVikNode");
        // Replaces the staged node executable with a script that exits at once. The health check
        // then ends when the process exits, and the update has to be rolled back.
        File.WriteAllText(node, "#!/bin/sh\nexit 1\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(node, File.GetUnixFileMode(node) | UnixFileMode.UserExecute);
        Queue(request);
        var (receipt, version) = await RunWorker(request);
        Assert.False(receipt.Success);
        Assert.True(receipt.RolledBack, receipt.RecoveryError);
        Assert.Equal("1.0.0.0", version);
    }

    [Fact]
    public async Task ReleaseThatIsNotNewerLeavesTheApplicationUnchanged()
    {
        // The staged release is the installed one, so nothing is replaced and no backup folder is
        // made.
        var request = Prepare("1.0.0", "1.0.0");
        Queue(request);
        var (receipt, version) = await RunWorker(request);
        Assert.True(receipt.ApplicationUnchanged, receipt.RecoveryError);
        Assert.Contains("not newer", receipt.Error);
        Assert.Equal("1.0.0.0", version);
        Assert.False(Directory.Exists(request.Backup));
    }

    [Fact]
    public async Task PendingRequestWithoutReceiptIsRecoveredAtStart()
    {
        var request = Prepare("1.1.0", "1.1.0");
        // Recreates a crash after Apply: new files are in place, the lock is held, and
        // request.pending.json exists with no receipt. At start, Decide then picks RecoverPending.
        UpdateFiles.Prepare(Stage, Install, request.Backup).Apply(Stage);
        File.WriteAllText(request.Lock, request.ReleaseId);
        File.WriteAllText(Path.Combine(Data, "request.pending.json"), JsonSerializer.Serialize(request, JsonSerializerOptions.Web));
        var (receipt, version) = await RunWorker(request);
        // The receipt must show that recovery was attempted and that it rolled the install back to
        // 1.0.0.
        Assert.True(receipt.RolledBack && receipt.RecoveryAttempted, receipt.Error);
        Assert.Equal("1.0.0.0", version);
    }
}
