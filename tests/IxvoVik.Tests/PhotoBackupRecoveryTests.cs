/*
 * Runs the built PhotoBackupExample and PhotoBackupRecovery programs as child processes against a
 * temporary photo folder. The tests check that a backup restores byte for byte, encrypted or
 * plain. They also drive PhotoBackupCipher directly, to show that a wrong scope, a wrong key or a
 * changed byte is refused. Other cases cover unsafe restore paths, restore folders given with a
 * trailing separator, and existing files at the restore target. Each test instance gets its own
 * temporary root, removed on Dispose.
 */
using System.Security.Cryptography;
using IxvoVikNode.Services;

namespace IxvoVik.Tests;

public sealed class PhotoBackupRecoveryTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("ixvovik-photos-").FullName;
    private string Photos => Path.Combine(root, "photos");
    private string Backup => Path.Combine(root, "backup");
    private string Restored => Path.Combine(root, "restored");
    private string Key => Path.Combine(Backup, "recovery-key.json");

    public PhotoBackupRecoveryTests()
    {
        Directory.CreateDirectory(Path.Combine(Photos, "2026"));
        // 1,048,586 bytes of random data, so the restored copy can only match if every byte came
        // through.
        File.WriteAllBytes(Path.Combine(Photos, "2026", "beach.jpg"), RandomNumberGenerator.GetBytes(1024 * 1024 + 10));
        File.WriteAllText(Path.Combine(Photos, "notes.txt"), "notes");
        // Skipped by the backup through LibraryFilePolicy.IsIgnored, so only two files should come
        // back.
        File.WriteAllText(Path.Combine(Photos, ".DS_Store"), "ignored");
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Every argument, including the program's dll in the test output folder, is wrapped in double
    /// quotes, so paths with spaces reach the program as one argument each.
    /// </summary>
    private static (int Code, string Output) Run(string program, params string[] arguments) =>
        Repository.Dotnet(string.Join(' ', new[] { Path.Combine(AppContext.BaseDirectory, program + ".dll") }.Concat(arguments).Select(a => $"\"{a}\"")));

    private void BackUp(bool plain)
    {
        // "--plain" is spread in front only for a plain backup, matching the example's optional
        // first argument.
        var (code, output) = Run("PhotoBackupExample", [.. plain ? new[] { "--plain" } : [], Photos, Backup, "family"]);
        Assert.True(code == 0, output);
    }

    /// <summary>
    /// A plain restore takes "--plain" where an encrypted one takes the recovery key file.
    /// </summary>
    private (int Code, string Output) Restore(bool plain, string? restored = null) => Run("PhotoBackupRecovery", plain ? "--plain" : Key, Backup, restored ?? Restored);

    private static byte[] Bytes(string folder, string relative) => File.ReadAllBytes(Path.Combine(folder, relative));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ExampleBackupIsRestored(bool plain)
    {
        BackUp(plain);
        // The example writes recovery-key.json only for encrypted backups.
        Assert.Equal(!plain, File.Exists(Key));
        var (code, output) = Restore(plain);
        Assert.True(code == 0, output);
        // Two files: beach.jpg and notes.txt. The ignored .DS_Store is neither backed up nor
        // restored.
        Assert.Contains("2 files restored and verified.", output);
        Assert.Equal(Bytes(Photos, "2026/beach.jpg"), Bytes(Restored, "2026/beach.jpg"));
        Assert.Equal(Bytes(Photos, "notes.txt"), Bytes(Restored, "notes.txt"));
        Assert.False(File.Exists(Path.Combine(Restored, ".DS_Store")));
    }

    [Fact]
    public void RestoreFolderWithTrailingSeparatorIsRestored()
    {
        BackUp(false);
        // A restore folder ending in a separator must still restore normally.
        var (code, output) = Restore(false, Restored + Path.DirectorySeparatorChar);
        Assert.True(code == 0, output);
        Assert.Equal(Bytes(Photos, "notes.txt"), Bytes(Restored, "notes.txt"));
        (code, output) = Run("PhotoBackupRecovery", Key, Backup + Path.DirectorySeparatorChar, Path.Combine(Backup, "restored"));
        Assert.Contains("Restore outside the backup folder.", output);
    }

    [Fact]
    public void WrongArgumentCountPrintsUsage()
    {
        var (code, output) = Run("PhotoBackupRecovery", Backup);
        Assert.Equal(2, code);
        Assert.Contains("Usage: PhotoBackupRecovery", output);
    }

    [Fact]
    public async Task WrongScopeKeyOrChangedChunkIsRefused()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var original = Bytes(Photos, "2026/beach.jpg");
        var metadata = new EncryptedPhotoMetadata(Guid.NewGuid(), "beach.jpg", "2026/beach.jpg", Convert.ToHexStringLower(SHA256.HashData(original)), original.Length);
        using var encrypted = new MemoryStream();
        await PhotoBackupCipher.Encrypt(new MemoryStream(original), encrypted, key, "family", metadata, CancellationToken.None);
        var backup = encrypted.ToArray();
        // Passes null as the expected digest, so only the key, the scope and the data itself
        // decide.
        Task Verify(byte[] data, byte[] with, string scope) => PhotoBackupCipher.Verify(new MemoryStream(data), with, scope, null, CancellationToken.None);

        // With the right key, scope and digest, Verify returns the same metadata the backup was
        // encrypted with.
        Assert.Equal(metadata, await PhotoBackupCipher.Verify(new MemoryStream(backup), key, "family", metadata.Sha256, CancellationToken.None));
        // The scope is bound into the encryption: the same key with scope "work" fails
        // authentication.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => Verify(backup, key, "work"));
        await Assert.ThrowsAnyAsync<CryptographicException>(() => Verify(backup, RandomNumberGenerator.GetBytes(32), "family"));
        // Flips the lowest bit of the last byte, so the archive differs by exactly one bit.
        backup[^1] ^= 1;
        await Assert.ThrowsAnyAsync<CryptographicException>(() => Verify(backup, key, "family"));
    }

    [Fact]
    public async Task UnsafeRelativePathIsRefused()
    {
        var content = "escape"u8.ToArray();
        // "../escape.txt" would resolve to root/escape.txt, one level above the restore folder.
        var metadata = new EncryptedPhotoMetadata(Guid.NewGuid(), "escape.txt", "../escape.txt", Convert.ToHexStringLower(SHA256.HashData(content)), content.Length);
        Directory.CreateDirectory(Path.Combine(Backup, "family"));
        await using (var target = File.Create(Path.Combine(Backup, "family", "escape.original")))
            await PhotoBackupCipher.Encrypt(new MemoryStream(content), target, new byte[32], "family", metadata, CancellationToken.None);
        // The recovery file is written by hand in the format the example program writes, naming
        // scope "family".
        File.WriteAllText(Key, """{"format":"IxvoVik.PhotoRecovery.v1","key":"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=","scope":"family"}""");
        var (code, output) = Restore(false);
        Assert.NotEqual(0, code);
        Assert.Contains("Unsafe restore path.", output);
        // The refusal must come before anything is written outside the restore folder.
        Assert.False(File.Exists(Path.Combine(root, "escape.txt")));
    }

    [Fact]
    public void IdenticalFileIsSkippedAndDifferingFileIsKept()
    {
        BackUp(false);
        Directory.CreateDirectory(Path.Combine(Restored, "2026"));
        // An identical copy of beach.jpg already sits at the target, so the restore skips it.
        File.Copy(Path.Combine(Photos, "2026", "beach.jpg"), Path.Combine(Restored, "2026", "beach.jpg"));
        File.WriteAllText(Path.Combine(Restored, "notes.txt"), "edited");
        var (code, output) = Restore(false);
        Assert.True(code == 0, output);
        // Only notes.txt counts, because beach.jpg was identical and skipped.
        Assert.Contains("1 files restored and verified.", output);
        Assert.Equal("edited", File.ReadAllText(Path.Combine(Restored, "notes.txt")));
        // The edited file stays in place; the backed-up version goes beside it under a
        // ".recovered-" name.
        var copy = Assert.Single(Directory.GetFiles(Restored, "notes.txt.recovered-*"));
        Assert.Equal("notes", File.ReadAllText(copy));
    }
}
