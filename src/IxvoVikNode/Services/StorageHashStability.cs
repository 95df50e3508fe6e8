/*
 * Hashes a file between two metadata captures supplied by the caller, reporting each step through
 * the phase callback. A size change fails at once, while a write-time-only change gets one more
 * read and capture, which must show a steady stamp and an identical digest. The result is the
 * latest capture with the digest as lowercase hex.
 */
using IxvoVikNode.Models;
namespace IxvoVikNode.Services;

internal static class StorageHashStability
{
    internal static async Task<StorageEntry> Verify(
        Func<StorageEntry> capture,
        Func<Task<byte[]>> read,
        Action<string> phase)
    {
        phase("HashMetadataBefore");
        var before = capture();
        phase("HashRead");
        var digest = await read();
        phase("HashMetadataAfter");
        var after = capture();
        phase("HashStamp");
        if (before.Length != after.Length)
            throw StorageStampChange(before, after, "The file changed size during verification.");
        // This compares against after rather than before, so the confirming pass only needs the
        // file to have settled since the first read.
        if (before.LastWriteTimeUtc != after.LastWriteTimeUtc)
        {
            phase("HashRead");
            var confirmedDigest = await read();
            phase("HashMetadataAfter");
            var confirmed = capture();
            phase("HashStamp");
            if (after.Length != confirmed.Length)
                throw StorageStampChange(after, confirmed, "The file changed size during verification.");
            if (after.LastWriteTimeUtc != confirmed.LastWriteTimeUtc)
                throw StorageStampChange(after, confirmed, "The file changed write time during verification.");
            // This returns false for digests of differing length as well as differing bytes.
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(digest, confirmedDigest))
                throw StorageStampChange(before, confirmed, "The file changed during verification.");
            after = confirmed;
            digest = confirmedDigest;
        }
        return after with { Sha256 = Convert.ToHexStringLower(digest) };
    }

    /// <summary>
    /// Callers can read the old and new lengths and write-time ticks from the exception's Data
    /// entry.
    /// </summary>
    private static IOException StorageStampChange(StorageEntry before, StorageEntry after, string message) =>
        new(message)
        {
            Data =
            {
                ["StorageStampChange"] = new StorageWorkerStampChange(
                    before.Length,
                    after.Length,
                    before.LastWriteTimeUtc.Ticks,
                    after.LastWriteTimeUtc.Ticks),
            },
        };
}
