/*
 * Tests UpdateWorkerStartup. Decide maps what the worker finds at start to one action.
 * IsExpectedExecutable checks whether a path is the updater executable under a given folder.
 */
using IxvoVikUpdater;

namespace IxvoVik.Tests;

public class UpdateWorkerStartupTests
{
    /// <summary>
    /// Columns are queued, claimed, pending, completed, safe, locked and attempted, then the
    /// action. A claimed request means Wait, leaving it to the worker loop. A pending request with
    /// no safe receipt is recovered, unless recovery was already attempted. A lock without a
    /// pending request needs attention.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, true, false, true, true, WorkerStartupAction.Wait)]
    [InlineData(false, false, true, false, false, true, false, WorkerStartupAction.RecoverPending)]
    [InlineData(false, false, true, true, false, false, false, WorkerStartupAction.RecoverPending)]
    [InlineData(false, false, true, true, false, false, true, WorkerStartupAction.NeedsAttention)]
    [InlineData(false, false, true, true, true, true, false, WorkerStartupAction.StartNode)]
    [InlineData(false, false, false, false, false, true, false, WorkerStartupAction.NeedsAttention)]
    [InlineData(false, false, false, false, false, false, false, WorkerStartupAction.StartNode)]
    public void DecideFollowsItsRules(bool queued, bool claimed, bool pending, bool completed, bool safe, bool locked, bool attempted, WorkerStartupAction expected)
        => Assert.Equal(expected, UpdateWorkerStartup.Decide(queued, claimed, pending, completed, safe, locked, attempted));

    [Fact]
    public void IsExpectedExecutableRefusesSiblingFolder()
    {
        var root = Path.Combine(Path.GetTempPath(), "stage");
        // Accepted under a subfolder of root. A sibling folder whose name only starts with root's
        // name is refused, and so is a different file name.
        Assert.True(UpdateWorkerStartup.IsExpectedExecutable(Path.Combine(root, "Updater", "IxvoVikUpdater"), root, false));
        Assert.False(UpdateWorkerStartup.IsExpectedExecutable(Path.Combine(root + "2", "IxvoVikUpdater"), root, false));
        Assert.False(UpdateWorkerStartup.IsExpectedExecutable(Path.Combine(root, "other"), root, false));
    }
}
