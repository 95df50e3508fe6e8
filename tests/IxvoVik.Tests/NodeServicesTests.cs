/*
 * Checks two node services. LibraryFilePolicy decides which library paths count as system folders
 * or ignored names. StorageHashStability hashes a file between two metadata captures and only
 * returns the digest while the file holds still. The stability tests pass in stub capture and read
 * functions, so each case can script what the file "does" between the two captures.
 */
using IxvoVikNode.Models;
using IxvoVikNode.Services;

namespace IxvoVik.Tests;

public class NodeServicesTests
{
    [Fact]
    public void LibraryFilePolicy_ClassifiesSystemFoldersAndIgnoredNames()
    {
        // A system folder is caught as a segment anywhere in the path, with forward slashes or
        // with backslashes after a drive. The name must match whole: "System Volume" alone is not
        // a system folder.
        Assert.True(LibraryFilePolicy.IsSystemDirectoryPath("photos/$recycle.bin/2024/a.jpg"));
        Assert.True(LibraryFilePolicy.IsSystemDirectoryPath(@"D:\System Volume Information\x"));
        Assert.False(LibraryFilePolicy.IsSystemDirectoryPath("photos/System Volume/a.jpg"));
        // The lowercase name is ignored as the last segment of a backslash path. The same name
        // used as a folder segment is not ignored.
        Assert.True(LibraryFilePolicy.IsIgnored(@"trip\.ds_store"));
        Assert.False(LibraryFilePolicy.IsIgnored(".DS_Store/a.jpg"));
    }

    private static readonly DateTime Stamp = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Returns each value in turn, then keeps repeating the last one. Sequence(a, b) yields a, b,
    /// b, b, ….
    /// </summary>
    private static Func<T> Sequence<T>(params T[] values)
    {
        var next = 0;
        return () => values[Math.Min(next++, values.Length - 1)];
    }

    [Fact]
    public async Task StorageHashStability_SteadyFileGivesItsDigest()
    {
        var phases = new List<string>();
        // Metadata is captured before and after the read, and the digest is hex-encoded in
        // lowercase: bytes AB 0C give "ab0c". The phase callback sees the four steps in this
        // order.
        var entry = await StorageHashStability.Verify(() => new StorageEntry(3, Stamp), () => Task.FromResult(new byte[] { 0xAB, 0x0C }), phases.Add);
        Assert.Equal("ab0c", entry.Sha256);
        Assert.Equal(["HashMetadataBefore", "HashRead", "HashMetadataAfter", "HashStamp"], phases);
    }

    [Fact]
    public async Task StorageHashStability_SizeChangeThrowsWithStampChange()
    {
        var capture = Sequence(new StorageEntry(3, Stamp), new StorageEntry(5, Stamp.AddSeconds(1)));
        var error = await Assert.ThrowsAsync<IOException>(() => StorageHashStability.Verify(capture, () => Task.FromResult(new byte[] { 1 }), _ => { }));
        // A length change (3 to 5) is refused outright. The exception's Data carries both lengths
        // and both write-time ticks.
        Assert.Equal(new StorageWorkerStampChange(3, 5, Stamp.Ticks, Stamp.AddSeconds(1).Ticks), error.Data["StorageStampChange"]);
    }

    [Fact]
    public async Task StorageHashStability_WriteTimeChangeGetsConfirmingPass()
    {
        var settled = new StorageEntry(3, Stamp.AddSeconds(1));
        var reads = 0;
        // The same length but a later write time costs a second read. Its digest is accepted only
        // when it matches the first. The result then carries the later capture's metadata.
        var entry = await StorageHashStability.Verify(Sequence(new StorageEntry(3, Stamp), settled), () => { reads++; return Task.FromResult(new byte[] { 1 }); }, _ => { });
        Assert.Equal(2, reads);
        Assert.Equal(settled with { Sha256 = "01" }, entry);

        var differing = Sequence(new byte[] { 1 }, new byte[] { 2 });
        // Here the second read gives 02 where the first gave 01, so the confirming pass fails with
        // IOException.
        await Assert.ThrowsAsync<IOException>(() => StorageHashStability.Verify(Sequence(new StorageEntry(3, Stamp), settled), () => Task.FromResult(differing()), _ => { }));
    }
}
