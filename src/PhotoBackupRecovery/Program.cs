/*
 * Restores verified copies of backed-up files from a backup folder into a restore folder, driven
 * from the command line. Run reads either a recovery key file or the --plain flag, checks that the
 * restore folder lies outside the backup folder and has no symbolic links, then walks every
 * .original file. Each file is verified into a temporary file in the restore root, and the
 * returned metadata supplies the relative path and SHA-256 used to place it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal class Program
{
    private static async Task<int> Run(string[] args)
    {
        // Exit code 2 marks a wrong argument count; success returns 0, and any exception
        // propagates out of Main.
        if (args.Length != 3) { Console.Error.WriteLine("Usage: PhotoBackupRecovery recovery-key.json|--plain backup-folder restore-folder"); return 2; }
        // In plain mode the key stays an empty array and the scope stays empty, so only the key
        // branch reads the JSON.
        var plain = args[0] == "--plain"; var key = Array.Empty<byte>(); var scope = "";
        if (!plain)
        {
            using var keyDocument = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(args[0]));
            if (keyDocument.RootElement.GetProperty("format").GetString() != "IxvoVik.PhotoRecovery.v1") throw new InvalidDataException("Unknown recovery key format.");
            key = Convert.FromBase64String(keyDocument.RootElement.GetProperty("key").GetString()!);
            scope = keyDocument.RootElement.GetProperty("scope").GetString()!;
        }
        var backup = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[1])); var outputRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[2]));
        Directory.CreateDirectory(outputRoot);
        // Walks from the restore root up to the filesystem root, rejecting any existing ancestor
        // that is a reparse point.
        for (var current = new DirectoryInfo(outputRoot); current != null; current = current.Parent)
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Restore folders cannot contain symbolic links.");
        // The comparison is case-insensitive, so a restore root equal to or nested inside the
        // backup folder is refused even when the letter case differs.
        if (outputRoot == backup || outputRoot.StartsWith(backup + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Restore outside the backup folder.");
        var count = 0;
        try
        {
            // Reparse-point entries are skipped, so linked folders and files are never followed
            // during the recursive walk.
            foreach (var backupFile in Directory.EnumerateFiles(backup, "*.original", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }))
            {
                // With a key, a file is kept only if the scope matches a segment of its path below
                // the backup root, or the name of the backup folder or its parent. For example,
                // with backup /b, scope "alice" keeps /b/alice/x.original.
                if (!plain && !Path.GetRelativePath(backup, backupFile).Split(Path.DirectorySeparatorChar).Contains(scope) && Path.GetFileName(backup) != scope && Path.GetFileName(Path.GetDirectoryName(backup)) != scope) continue;
                if (plain)
                {
                    using var probe = File.OpenRead(backupFile); var header = new byte[8];
                    // In plain mode, a file starting with this eight-byte marker is skipped
                    // instead of restored.
                    if (probe.Read(header) == 8 && header.AsSpan().SequenceEqual("MKPHOTO1"u8)) continue;
                }
                var temporary = Path.Combine(outputRoot, ".recover-" + Guid.NewGuid().ToString("N"));
                try
                {
                    IxvoVikNode.Services.EncryptedPhotoMetadata metadata;
                    await using (var source = File.OpenRead(backupFile))
                    await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        metadata = plain ? await IxvoVikNode.Services.PlainFileBackup.Verify(source, null, CancellationToken.None, output) : await IxvoVikNode.Services.PhotoBackupCipher.Verify(source, key, scope, null, CancellationToken.None, output);
                    var relative = metadata.RelativePath.Replace('\\', '/');
                    // Rejects absolute paths, drive-style colons and empty, "." or ".." segments;
                    // "a//b" fails on its empty segment.
                    if (relative.StartsWith('/') || relative.Contains(':') || relative.Split('/').Any(p => p is "" or "." or "..")) throw new InvalidDataException("Unsafe restore path.");
                    var destination = Path.GetFullPath(Path.Combine(outputRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
                    // A second containment check on the resolved full path.
                    if (!destination.StartsWith(outputRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsafe restore destination.");
                    for (var current = new DirectoryInfo(Path.GetDirectoryName(destination)!); current != null; current = current.Parent)
                        if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Restore folders cannot contain symbolic links.");
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    if (File.Exists(destination) && File.GetAttributes(destination).HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Restore files cannot be symbolic links.");
                    if (File.Exists(destination))
                    {
                        await using var existing = File.OpenRead(destination);
                        // An identical existing file is left alone and not counted; a different
                        // one keeps its name and the restored copy gets a unique suffix.
                        if (Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(existing)) == metadata.Sha256) { File.Delete(temporary); continue; }
                        destination += ".recovered-" + Guid.NewGuid().ToString("N");
                    }
                    // After the move the temporary path is gone, so the finally block only removes
                    // leftovers from failures or skips.
                    File.Move(temporary, destination); count++; Console.WriteLine("Restored: " + relative);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            Console.WriteLine($"{count} files restored and verified.");
            return 0;
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }
    }
    private static int Main(string[] args) => Run(args).GetAwaiter().GetResult();
}
