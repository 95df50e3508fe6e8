/*
 * Encrypts a stream of known length into a self-describing AES-GCM format and reads it back. The
 * format is a fixed marker, the header length, and the nonce, tag and ciphertext of the JSON
 * metadata, followed by the body in chunks that each carry their own random nonce and tag. Each
 * chunk's associated data binds the hash of the encrypted header, the chunk index and the chunk
 * length, so chunks only decrypt in their own position of their own file. Verify walks the same
 * layout, hashes the decrypted body and can stream it to a restore target. Both directions reject
 * trailing bytes and a SHA-256 that differs from the metadata.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IxvoVikNode.Services;

public sealed record EncryptedPhotoMetadata(
    Guid FileId,
    string Name,
    string RelativePath,
    string Sha256,
    long Bytes);

public static class PhotoBackupCipher
{
    /// <summary>
    /// The body is split into 1 MiB chunks with a shorter last one; a 2.5 MiB file gives chunks of
    /// 1, 1 and 0.5 MiB at indices 0, 1 and 2.
    /// </summary>
    const int Chunk = 1024 * 1024;
    static readonly byte[] Magic = "MKPHOTO1"u8.ToArray();

    /// <summary>
    /// Associated data for the header, so a header decrypts only with the same scope string it was
    /// encrypted with.
    /// </summary>
    static byte[] Context(string scope) =>
        Encoding.UTF8.GetBytes("IxvoVik.EncryptedPhoto.v1|" + scope);

    /// <summary>
    /// Builds 44 bytes: the SHA-256 of the header ciphertext at 0, the chunk index as little-endian
    /// int64 at 32, and the chunk length as int32 at 40; both directions pass the encrypted header.
    /// </summary>
    static byte[] Aad(byte[] header, long index, int length)
    {
        var aad = new byte[32 + 8 + 4];
        SHA256.HashData(header).CopyTo(aad, 0);
        BinaryPrimitives.WriteInt64LittleEndian(aad.AsSpan(32), index);
        BinaryPrimitives.WriteInt32LittleEndian(aad.AsSpan(40), length);
        return aad;
    }

    public static async Task Encrypt(
        Stream source,
        Stream target,
        byte[] key,
        string scope,
        EncryptedPhotoMetadata metadata,
        CancellationToken token)
    {
        // A negative length is rejected before anything is written to the target.
        if (metadata.Bytes < 0)
            throw new InvalidDataException();
        var header = JsonSerializer.SerializeToUtf8Bytes(metadata);
        var headerCipher = new byte[header.Length];
        // The same nonce array is refilled for every body chunk below.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, header, headerCipher, tag, Context(scope));
        await target.WriteAsync(Magic, token);
        // These four bytes follow the 8-byte marker; Verify reads them as the header length and
        // accepts only 1 to 65536.
        await target.WriteAsync(BitConverter.GetBytes(header.Length), token);
        await target.WriteAsync(nonce, token);
        await target.WriteAsync(tag, token);
        // The body starts after 40 fixed bytes plus the header ciphertext.
        await target.WriteAsync(headerCipher, token);

        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[Chunk];
        var cipher = new byte[Chunk];
        try
        {
            // Exactly the declared number of bytes is read; ReadExactlyAsync throws if the source
            // ends early, and a zero-length file writes no chunks.
            var remaining = metadata.Bytes;
            long index = 0;
            while (remaining > 0)
            {
                var count = (int)Math.Min(Chunk, remaining);
                await source.ReadExactlyAsync(buffer.AsMemory(0, count), token);
                digest.AppendData(buffer, 0, count);
                // A fresh random nonce is used for each chunk because the key stays the same.
                RandomNumberGenerator.Fill(nonce);
                aes.Encrypt(
                    nonce,
                    buffer.AsSpan(0, count),
                    cipher.AsSpan(0, count),
                    tag,
                    Aad(headerCipher, index++, count));
                // Each chunk is written as a 12-byte nonce, a 16-byte tag, then count bytes of
                // ciphertext.
                await target.WriteAsync(nonce, token);
                await target.WriteAsync(tag, token);
                await target.WriteAsync(cipher.AsMemory(0, count), token);
                remaining -= count;
            }
            // Any byte beyond the declared length, or a digest that differs from the metadata,
            // fails the call after the whole output has already been written to the target.
            if (await source.ReadAsync(buffer.AsMemory(0, 1), token) != 0 ||
                Convert.ToHexStringLower(digest.GetHashAndReset()) != metadata.Sha256)
                throw new IOException("The original changed while preparing its encrypted backup.");
        }
        finally
        {
            // The plaintext buffer and the serialized header are cleared on every exit path.
            CryptographicOperations.ZeroMemory(buffer);
            CryptographicOperations.ZeroMemory(header);
        }
    }

    public static async Task<EncryptedPhotoMetadata> Verify(
        Stream source,
        byte[] key,
        string scope,
        string? expectedHash,
        CancellationToken token,
        Stream? restored = null)
    {
        // The first 12 bytes are the 8-byte marker and the 4-byte header length.
        var prefix = new byte[12];
        await source.ReadExactlyAsync(prefix, token);
        if (!prefix.AsSpan(0, 8).SequenceEqual(Magic))
            throw new InvalidDataException("Invalid encrypted photo backup.");
        var headerLength = BinaryPrimitives.ReadInt32LittleEndian(prefix.AsSpan(8));
        // The header length is bounded before the buffers are allocated from it.
        if (headerLength is < 1 or > 64 * 1024)
            throw new InvalidDataException("Invalid encrypted photo header.");
        var nonce = new byte[12];
        var tag = new byte[16];
        var headerCipher = new byte[headerLength];
        var header = new byte[headerLength];
        using var aes = new AesGcm(key, 16);
        await source.ReadExactlyAsync(nonce, token);
        await source.ReadExactlyAsync(tag, token);
        await source.ReadExactlyAsync(headerCipher, token);
        // Decryption throws if the key, the scope or any header byte differs, before anything is
        // written to the restore stream.
        aes.Decrypt(nonce, headerCipher, tag, header, Context(scope));
        EncryptedPhotoMetadata metadata;
        try
        {
            metadata = JsonSerializer.Deserialize<EncryptedPhotoMetadata>(header) ??
                throw new InvalidDataException();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(header);
        }
        // A null expectedHash skips comparison with the caller's hash; the embedded hash is still
        // checked against the body at the end.
        if (metadata.Bytes < 0 || expectedHash is not null && metadata.Sha256 != expectedHash)
            throw new InvalidDataException("This encrypted copy does not match the original.");

        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var cipher = new byte[Chunk];
        var plain = new byte[Chunk];
        try
        {
            var remaining = metadata.Bytes;
            long index = 0;
            while (remaining > 0)
            {
                // Chunk sizes are recomputed from the declared length, so they match the split
                // used by Encrypt.
                var count = (int)Math.Min(Chunk, remaining);
                await source.ReadExactlyAsync(nonce, token);
                await source.ReadExactlyAsync(tag, token);
                await source.ReadExactlyAsync(cipher.AsMemory(0, count), token);
                aes.Decrypt(
                    nonce,
                    cipher.AsSpan(0, count),
                    tag,
                    plain.AsSpan(0, count),
                    Aad(headerCipher, index++, count));
                digest.AppendData(plain, 0, count);
                // Plaintext is written chunk by chunk as each chunk authenticates, so the restore
                // stream can hold partial data when a later chunk or the final check fails.
                if (restored is not null)
                    await restored.WriteAsync(plain.AsMemory(0, count), token);
                remaining -= count;
            }
            if (await source.ReadAsync(cipher.AsMemory(0, 1), token) != 0 ||
                Convert.ToHexStringLower(digest.GetHashAndReset()) != metadata.Sha256)
                throw new InvalidDataException("Encrypted photo verification failed.");
            return metadata;
        }
        finally
        {
            // The plaintext buffer is cleared whether verification succeeds or throws.
            CryptographicOperations.ZeroMemory(plain);
        }
    }
}
