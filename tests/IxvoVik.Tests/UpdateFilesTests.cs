/*
 * Checks UpdateFiles against a staged release and an installed folder. Prepare snapshots the
 * install into a backup folder and marks it complete. Apply copies the stage in but keeps the
 * site's appsettings.json. Restore and OpenSnapshot put the snapshot back, and refuse one whose
 * files were changed. Each test starts from a new temporary root holding the same stage and
 * target.
 */
using IxvoVikUpdater;

namespace IxvoVik.Tests;

public sealed class UpdateFilesTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("ixvovik-files-").FullName;
    private string Stage => Path.Combine(root, "stage");
    private string Target => Path.Combine(root, "app");
    private string Backup => Path.Combine(root, "backup");

    public UpdateFilesTests()
    {
        Write(Stage, "IxvoVikNode.dll", "new");
        Write(Stage, "appsettings.json", "stage settings");
        Write(Target, "IxvoVikNode.dll", "old");
        Write(Target, "appsettings.json", "site settings");
        // Exists only in the install, so Restore can be seen bringing back a file the stage lacks.
        Write(Target, "old-only.txt", "old");
    }

    public void Dispose() => Directory.Delete(root, true);

    private static void Write(string folder, string name, string text)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name), text);
    }

    private string Read(string name) => File.ReadAllText(Path.Combine(Target, name));

    [Fact]
    public void ApplyKeepsSettingsAndRestoreBringsTheBackupBack()
    {
        var files = UpdateFiles.Prepare(Stage, Target, Backup);
        // The completion marker sits beside the backup folder, not inside it.
        Assert.True(File.Exists(Backup + ".complete.json"));
        files.Apply(Stage);
        Assert.Equal("new", Read("IxvoVikNode.dll"));
        // The node file comes from the stage, but settings keep the install's version, not the
        // staged one.
        Assert.Equal("site settings", Read("appsettings.json"));

        Write(Target, "added.txt", "x");
        UpdateFiles.OpenSnapshot(Target, Backup)!.Restore();
        Assert.Equal("old", Read("IxvoVikNode.dll"));
        Assert.Equal("old", Read("old-only.txt"));
        // Restore drops a file added after the snapshot, along with returning changed and missing
        // files.
        Assert.False(File.Exists(Path.Combine(Target, "added.txt")));
    }

    [Fact]
    public void OverlapsAnExistingBackupAndATamperedSnapshotAreRefused()
    {
        // A backup folder inside the target is refused, and so is one that already exists.
        Assert.Throws<IOException>(() => UpdateFiles.Prepare(Stage, Target, Path.Combine(Target, "backup")));
        Directory.CreateDirectory(Backup);
        Assert.Throws<IOException>(() => UpdateFiles.Prepare(Stage, Target, Backup));
        Directory.Delete(Backup);

        // With no snapshot on disk, OpenSnapshot returns null rather than throwing.
        Assert.Null(UpdateFiles.OpenSnapshot(Target, Backup));
        var files = UpdateFiles.Prepare(Stage, Target, Backup);
        Write(Backup, "IxvoVikNode.dll", "tampered");
        // After one backup file is rewritten, both opening the snapshot and restoring through the
        // prepared object refuse it.
        Assert.Throws<IOException>(() => UpdateFiles.OpenSnapshot(Target, Backup));
        Assert.Throws<IOException>(files.Restore);
    }

    [Fact]
    public void StageWithoutNodeFileIsRefused()
    {
        File.Delete(Path.Combine(Stage, "IxvoVikNode.dll"));
        Assert.Throws<IOException>(() => UpdateFiles.Prepare(Stage, Target, Backup));
        // The stage is checked before any backup folder is created.
        Assert.False(Directory.Exists(Backup));
    }
}
