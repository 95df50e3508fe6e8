/*
 * Stores one file in an uncompressed zip holding a JSON metadata entry and the content under
 * "files/" plus its relative path, and reads such a zip back. Create and Verify both derive the
 * content entry name through Payload and stream the content through CopyVerified, which enforces
 * the declared length and SHA-256. Verify can also copy the checked content to a restore stream.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IxvoVikNode.Services;

public static class PlainFileBackup
{
    const int Buffer = 128 * 1024;
    public const string Fingerprint = "unencrypted-zip-v1";

    /// <summary>
    /// Backslashes become slashes, then absolute paths, any colon, and empty, "." or ".." segments
    /// are rejected; "photos\a.jpg" becomes "files/photos/a.jpg", while "a//b" fails.
    /// </summary>
    static string Payload(string relative)
    {
        relative = relative.Replace('\\', '/');
        if (relative.StartsWith('/') || relative.Contains(':') ||
            relative.Split('/').Any(p => p is "" or "." or ".."))
            throw new InvalidDataException("Unsafe backup path.");
        return "files/" + relative;
    }

    public static async Task Create(
        Stream source,
        Stream target,
        EncryptedPhotoMetadata metadata,
        CancellationToken token)
    {
        // The path is checked before the archive is created, so a bad path throws before anything
        // is written.
        var path = Payload(metadata.RelativePath);
        // The target stays open after the archive is disposed and its directory is written.
        using var zip = new ZipArchive(target, ZipArchiveMode.Create, true);
        var info = zip.CreateEntry("ixvovik-file.json", CompressionLevel.NoCompression);
        // A fixed timestamp is used instead of the current time for both entries.
        info.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
        await using (var output = info.Open())
            await JsonSerializer.SerializeAsync(output, metadata, cancellationToken: token);
        var entry = zip.CreateEntry(path, CompressionLevel.NoCompression);
        entry.LastWriteTime = info.LastWriteTime;
        await using var payload = entry.Open();
        // A length or hash mismatch throws after the content has already gone into the entry.
        await CopyVerified(source, payload, metadata, token);
    }

    static async Task CopyVerified(
        Stream source,
        Stream? output,
        EncryptedPhotoMetadata metadata,
        CancellationToken token)
    {
        if (metadata.Bytes < 0)
            throw new InvalidDataException("Invalid file length.");
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[Buffer];
        long bytes = 0;
        while (true)
        {
            var count = await source.ReadAsync(buffer, token);
            if (count == 0)
                break;
            // Counting is overflow-checked, and reading stops as soon as the input exceeds the
            // declared length.
            bytes = checked(bytes + count);
            if (bytes > metadata.Bytes)
                throw new InvalidDataException("Backup length changed.");
            digest.AppendData(buffer, 0, count);
            if (output is not null)
                await output.WriteAsync(buffer.AsMemory(0, count), token);
        }
        // The total length must match exactly as well as the hash, so shorter input also fails.
        if (bytes != metadata.Bytes || Convert.ToHexStringLower(digest.GetHashAndReset()) != metadata.Sha256)
            throw new InvalidDataException("Backup content failed verification.");
    }

    public static async Task<EncryptedPhotoMetadata> Verify(
        Stream source,
        string? expectedHash,
        CancellationToken token,
        Stream? restored = null)
    {
        using var zip = new ZipArchive(source, ZipArchiveMode.Read, true);
        // The archive must contain exactly the metadata entry and one content entry.
        if (zip.Entries.Count != 2)
            throw new InvalidDataException("Invalid unencrypted backup.");
        var info = zip.GetEntry("ixvovik-file.json") ??
            throw new InvalidDataException("Missing backup metadata.");
        // The uncompressed size of the metadata entry is capped at 64 KiB before it is parsed.
        if (info.Length > 64 * 1024)
            throw new InvalidDataException("Invalid backup metadata.");
        EncryptedPhotoMetadata metadata;
        await using (var input = info.Open())
            metadata = await JsonSerializer.DeserializeAsync<EncryptedPhotoMetadata>(
                input,
                cancellationToken: token) ??
                throw new InvalidDataException("Missing metadata.");
        if (expectedHash is not null && metadata.Sha256 != expectedHash)
            throw new InvalidDataException("Backup does not match the original.");
        // The content entry name comes from the metadata through Payload, so an unsafe stored path
        // throws here.
        var entry = zip.GetEntry(Payload(metadata.RelativePath)) ??
            throw new InvalidDataException("Missing backup file.");
        // The entry's recorded length must equal the declared length before any content is read.
        if (entry.Length != metadata.Bytes)
            throw new InvalidDataException("Invalid backup length.");
        await using var payload = entry.Open();
        // The restore stream may receive content before the final hash check fails.
        await CopyVerified(payload, restored, metadata, token);
        return metadata;
    }
}
