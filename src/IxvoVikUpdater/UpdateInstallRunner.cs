/*
 * Run drives each update, validating versions before any file is touched, then uses an UpdateFiles
 * transaction to back up and swap files while the host is stopped. A lock file holding the release
 * id is written before each stop and deleted before each start. Any exception falls into one
 * recovery path that restores the snapshot only if files may have changed, restarts the original
 * version and health-checks it. Every outcome becomes a receipt, and the previous receipt is kept
 * alongside the new one.
 */
using System.Reflection;
using System.Text.Json;

namespace IxvoVikUpdater;

public sealed record UpdateInstallReceipt(
    string ReleaseId,
    bool Success,
    bool RolledBack,
    bool ApplicationUnchanged,
    DateTime CompletedUtc,
    string Message,
    string? Error = null,
    string? RecoveryError = null,
    bool RecoveryAttempted = false);

public sealed class UpdateInstallRunner
{
    private IUpdateHost host;
    /// <summary>
    /// Defaults to the assembly version stored in the DLL; a missing or unreadable file throws,
    /// which Run's catch turns into a failed receipt.
    /// </summary>
    private readonly Func<string, string?> versionOf;
    public UpdateInstallRunner(IUpdateHost host, Func<string, string?>? readVersion = null)
    {
        this.host = host;
        versionOf = readVersion ?? (path => AssemblyName.GetAssemblyName(path).Version?.ToString());
    }

    internal static System.Version Normalized(string? value)
    {
        if (!System.Version.TryParse(value, out var parsed)) throw new InvalidDataException("The node package has no valid version.");
        return new System.Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
    }
    /// <summary>
    /// The staged version must equal the signed one and be strictly newer than the installed one; a
    /// null installed version also throws.
    /// </summary>
    public static void ValidateVersions(string? installed, string? staged, string? signed)
    {
        if (Normalized(staged) != Normalized(signed)) throw new InvalidDataException("The staged node file does not match the signed release version.");
        if (Normalized(staged) <= Normalized(installed)) throw new InvalidDataException("The node package is not newer than the installed application.");
    }

    public async Task<UpdateInstallReceipt> Run(UpdateInstallRequest job)
    {
        // changed starts true in recovery mode, so a failure before a snapshot opens is treated as
        // possibly changed, and with no transaction the catch reports that no snapshot exists and
        // keeps the lock.
        UpdateFiles? transaction = null; bool changed = job.RecoverOnly, restored = false; var original = job.Expected with {Version = job.PreviousVersion}; UpdateInstallReceipt receipt;
        try
        {
            if (job.RecoverOnly)
            {
                // A null snapshot means no backup exists, so the target is only restarted and
                // checked.
                transaction = UpdateFiles.OpenSnapshot(job.Target, job.Backup);
                if (transaction != null)
                {
                    original = original with {Version = versionOf(Path.Combine(job.Backup, "IxvoVikNode.dll"))}; changed = true; File.WriteAllText(job.Lock, job.ReleaseId); await host.Stop(); transaction.Restore(); restored = true;
                }
                else { changed = false; original = original with {Version = versionOf(Path.Combine(job.Target,"IxvoVikNode.dll"))}; }
                if (File.Exists(job.Lock)) File.Delete(job.Lock); await host.Start();
                if (!await host.Healthy(original,TimeSpan.FromMinutes(2))) throw new IOException("The recovered application failed its health check.");
                receipt=new UpdateInstallReceipt(job.ReleaseId,false,restored,!changed,DateTime.UtcNow,"Interrupted update recovered; the previous application passed its identity, data path and version checks.");
            }
            else
            {
                original = original with {Version = versionOf(Path.Combine(job.Target,"IxvoVikNode.dll"))};
                ValidateVersions(original.Version, versionOf(Path.Combine(job.Stage,"IxvoVikNode.dll")), job.Version);
                // changed is set after Stop but before Apply, so a failed Apply triggers a
                // restore, while a failure in Prepare or Stop only restarts the untouched
                // application.
                transaction = UpdateFiles.Prepare(job.Stage, job.Target, job.Backup); File.WriteAllText(job.Lock, job.ReleaseId); await host.Stop(); changed = true; transaction.Apply(job.Stage); if (File.Exists(job.Lock)) File.Delete(job.Lock); await host.Start();
                if (!await host.Healthy(job.Expected with {Version = job.Version}, TimeSpan.FromMinutes(2))) throw new IOException("The replacement application failed its identity, data path or version health check.");
                receipt=new UpdateInstallReceipt(job.ReleaseId,true,false,false,DateTime.UtcNow,"The signed update started successfully.");
            }
        }
        catch (Exception error)
        {
            // On a recovery failure the lock is rewritten so the interrupted state stays marked.
            string? recoveryError = null; bool healthy = false;
            try
            {
                if (changed)
                {
                    if (transaction == null) throw new IOException("A verified rollback snapshot is unavailable.");
                    File.WriteAllText(job.Lock, job.ReleaseId); await host.Stop(); transaction.Restore(); restored = true;
                }
                if (File.Exists(job.Lock)) File.Delete(job.Lock); await host.Start(); healthy = await host.Healthy(original, TimeSpan.FromMinutes(2)); if (!healthy) throw new IOException("The previous application did not pass its recovery health check.");
            }
            catch (Exception recoveryFailure) { recoveryError = recoveryFailure.ToString(); File.WriteAllText(job.Lock, job.ReleaseId); }
            // RolledBack needs both a restore and a passing check; ApplicationUnchanged needs no
            // file change and a passing check.
            receipt = new UpdateInstallReceipt(job.ReleaseId, false, restored && healthy, !changed && healthy, DateTime.UtcNow,
                healthy ? "The update was rejected or failed; the previous application is running and passed its health check." : "Update recovery needs attention. The rollback snapshot, errors and restart lock are retained.",
                error.ToString(), recoveryError);
        }
        // RecoveryAttempted records only which mode ran, not whether restoring happened.
        receipt = receipt with {RecoveryAttempted = job.RecoverOnly};
        if (File.Exists(job.Result)) File.Copy(job.Result, job.Result + ".previous", true);
        // Writing to a temporary file and then moving it over the result keeps readers from seeing
        // half-written JSON; Web defaults use camelCase names.
        await File.WriteAllTextAsync(job.Result + ".tmp", JsonSerializer.Serialize(receipt, new JsonSerializerOptions(JsonSerializerDefaults.Web))); File.Move(job.Result + ".tmp", job.Result, true); return receipt;
    }
}
