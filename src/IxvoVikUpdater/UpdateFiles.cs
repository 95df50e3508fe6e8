/*
 * Installs a staged release over an installed folder after saving a verifiable rollback copy of
 * that folder. Prepare normalizes and checks the three paths, copies the installed files into the
 * backup, and records a SHA-256 hash for each backed-up file by relative path in a receipt.
 * OpenSnapshot reopens a backup only when that receipt names the same target and every hash
 * matches. Apply copies the stage over the target. Restore first revalidates through OpenSnapshot,
 * then makes the target match the backup.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace IxvoVikUpdater;

public sealed class UpdateFiles
{
    private readonly string target, backup;
    private UpdateFiles(string target,string backup) { this.target=target; this.backup=backup; }
    public static UpdateFiles Prepare(string stage,string target,string backup) {
        stage=Full(stage); target=Full(target); backup=Full(backup);
        var paths=new[] { stage,target,backup };
        // Each pair is tested both ways because Overlaps only asks whether its first path equals
        // or lies inside the second; for target C:\app and backup C:\app\old, only
        // Overlaps(backup,target) is true.
        for(var one=0; one<paths.Length; one+=1)
            for(var two=one+1; two<paths.Length; two+=1)
                if(Overlaps(paths[one],paths[two])||Overlaps(paths[two],paths[one]))
                    throw new IOException("Update directories must be separate and non-overlapping.");
        if(!Directory.Exists(stage)||!Directory.Exists(target)) throw new IOException("Stage and installed application are required.");
        // Refusing an existing backup keeps an earlier rollback copy from being overwritten.
        if(Directory.Exists(backup)||File.Exists(backup)) throw new IOException("The rollback destination already exists; it is preserved.");
        var files=Files(stage);
        var old=Files(target);
        // Files recurses, so a node file anywhere under the stage satisfies this check.
        if(!files.Any(file=>Path.GetFileName(file)=="IxvoVikNode.exe"
            ||Path.GetFileName(file)=="IxvoVikNode"
            ||Path.GetFileName(file)=="IxvoVikNode.dll")) throw new IOException("Stage has no node executable.");
        RejectReparsePoints(backup); Directory.CreateDirectory(backup);
        Copy(old,target,backup,false);
        // The receipt sits beside the backup folder, so it is never hashed as a backup file.
        // Writing to a temporary file and then moving it means the receipt exists only once every
        // hash has been written.
        var receipt=backup+".complete.json"; var temp=receipt+".tmp";
        var hashes=Files(backup).ToDictionary(file=>Path.GetRelativePath(backup,file),file=>Checksum(file));
        File.WriteAllText(temp,JsonSerializer.Serialize(new Snapshot(target,hashes)));
        File.Move(temp,receipt);
        return new UpdateFiles(target,backup);
    }
    public static UpdateFiles? OpenSnapshot(string target,string backup) {
        target=Full(target); backup=Full(backup);
        if(Overlaps(target,backup)||Overlaps(backup,target)) throw new IOException("Rollback paths overlap.");
        var receipt=backup+".complete.json";
        if(!File.Exists(receipt)) return null;
        var snapshot=JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(receipt)) ?? throw new IOException("Invalid rollback receipt.");
        if(!string.Equals(snapshot.Target,target,OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal))
            throw new IOException("Rollback belongs to a different installation.");
        var files=Files(backup);
        // A count mismatch catches added files, a failed lookup catches renamed ones, and a hash
        // mismatch catches changed content.
        if(files.Length!=snapshot.Hashes.Count||files.Any(file=>!snapshot.Hashes.TryGetValue(Path.GetRelativePath(backup,file),out var expected)||Checksum(file)!=expected))
            throw new IOException("Rollback snapshot failed its integrity check.");
        return new UpdateFiles(target,backup);
    }
    private sealed record Snapshot(string Target,Dictionary<string,string> Hashes);
    public void Apply(string stage){
        Copy(Files(stage),stage,target,true);
        if(!OperatingSystem.IsWindows())
            foreach(var name in new[]{"IxvoVikNode","IxvoVik.StorageWorker",Path.Combine("Updater","IxvoVikUpdater")}) {
            var path=Path.Combine(target,name);
            if(File.Exists(path)) File.SetUnixFileMode(path,File.GetUnixFileMode(path)|UnixFileMode.UserExecute|UnixFileMode.GroupExecute);
        }
    }
    public void Restore(){
        if(OpenSnapshot(target,backup)==null) throw new IOException("Rollback snapshot was not completed.");
        var snapshot=Files(backup);
        var set=snapshot.Select(Relative).ToHashSet(OperatingSystem.IsWindows()?StringComparer.OrdinalIgnoreCase:StringComparer.Ordinal);
        // Target files with no counterpart in the backup are deleted. Empty directories are left
        // in place.
        foreach(var file in Files(target)) if(!set.Contains(Path.GetRelativePath(target,file))) File.Delete(file);
        Copy(snapshot,backup,target,false);
    }
    private static string Checksum(string file) { using var input=File.OpenRead(file); return Convert.ToHexString(SHA256.HashData(input)); }
    private static void Copy(string[] files,string source,string destination,bool keepSettings){
        foreach(var file in files) {
            var relative=Path.GetRelativePath(source,file); var output=Path.Combine(destination,relative);
            // A settings file is skipped only when it already exists at the destination, so new
            // settings files are still copied. Only Apply passes true here.
            if(keepSettings&&Path.GetFileName(relative).StartsWith("appsettings",StringComparison.OrdinalIgnoreCase)&&File.Exists(output)) continue;
            RejectReparsePoints(output);
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            File.Copy(file,output,true);
            // The copy takes on the source file's Unix mode.
            if(!OperatingSystem.IsWindows()) File.SetUnixFileMode(output,File.GetUnixFileMode(file));
        }
    }
    /// <summary>
    /// The trailing separator is trimmed before the root test: "/" becomes empty and "C:\" becomes
    /// "C:", which equals its trimmed root, so both are rejected.
    /// </summary>
    private static string Full(string path){var full=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);if(full.Length==0||full==Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar))throw new IOException("A drive root is not an update directory.");RejectReparsePoints(full);return full;}
    private static bool Overlaps(string a,string b) => a.Equals(b,OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal)
        || a.StartsWith(b+Path.DirectorySeparatorChar,OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal);
    /// <summary>
    /// Walks from the path up through every parent and throws on the first existing reparse point.
    /// Nodes that do not exist yet, such as a new backup folder, are skipped.
    /// </summary>
    private static void RejectReparsePoints(string path){for(var node=new DirectoryInfo(path);node!=null;node=node.Parent){if((Directory.Exists(node.FullName)||File.Exists(node.FullName))&&(File.GetAttributes(node.FullName)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked update paths are not supported.");}}
    /// <summary>
    /// An iterative depth-first walk that throws on any linked entry instead of following it. It
    /// returns full paths of files only, not directories.
    /// </summary>
    private static string[] Files(string path){RejectReparsePoints(path);var values=new List<string>();var dirs=new Stack<string>();dirs.Push(path);while(dirs.Count>0)foreach(var item in Directory.EnumerateFileSystemEntries(dirs.Pop())){var attributes=File.GetAttributes(item);if((attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked update entries are not supported.");if((attributes&FileAttributes.Directory)!=0)dirs.Push(item);else values.Add(item);}return values.ToArray();}
    private string Relative(string path)=>Path.GetRelativePath(backup,path);
}
