/*
 * An example of the node services library: backs up a folder of photos as
 * <backup>/<scope>/<relative path>.original files, skipping what LibraryFilePolicy marks as a
 * system path or ignored. Encrypted backups get a new key, written to <backup>/recovery-key.json
 * for PhotoBackupRecovery; with --plain they are unencrypted archives and no key is written.
 */
using System.Security.Cryptography;
using System.Text.Json;
using IxvoVikNode.Services;

var plain = args.FirstOrDefault() == "--plain";
if (plain) args = args[1..];
if (args.Length != 3)
{
    Console.Error.WriteLine("Usage: PhotoBackupExample [--plain] photos-folder backup-folder scope");
    return 2;
}
string photos = Path.GetFullPath(args[0]), backup = Path.GetFullPath(args[1]), scope = args[2];
var key = plain ? [] : RandomNumberGenerator.GetBytes(32);
foreach (var file in Directory.EnumerateFiles(photos, "*", SearchOption.AllDirectories))
{
    var relative = Path.GetRelativePath(photos, file).Replace('\\', '/');
    if (LibraryFilePolicy.IsSystemDirectoryPath(relative) || LibraryFilePolicy.IsIgnored(relative)) continue;
    string sha256;
    await using (var input = File.OpenRead(file)) sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(input));
    var metadata = new EncryptedPhotoMetadata(Guid.NewGuid(), Path.GetFileName(file), relative, sha256, new FileInfo(file).Length);
    var output = Path.Combine(backup, scope, relative + ".original");
    Directory.CreateDirectory(Path.GetDirectoryName(output)!);
    await using (var source = File.OpenRead(file))
    await using (var target = File.Create(output))
    {
        if (plain) await PlainFileBackup.Create(source, target, metadata, CancellationToken.None);
        else await PhotoBackupCipher.Encrypt(source, target, key, scope, metadata, CancellationToken.None);
    }
    Console.WriteLine("Backed up: " + relative);
}
if (!plain)
    File.WriteAllText(Path.Combine(backup, "recovery-key.json"),
        JsonSerializer.Serialize(new { format = "IxvoVik.PhotoRecovery.v1", key = Convert.ToBase64String(key), scope }));
return 0;
