/*
 * One install request: staging, target, backup, result and lock paths, release and version
 * details.
 */
namespace IxvoVikUpdater;

public sealed record UpdateInstallRequest(
    string Stage,
    string Target,
    string Backup,
    string Result,
    string ReleaseId,
    string Lock,
    ExpectedNodeHealth Expected,
    string Version,
    string? PreviousVersion = null,
    bool RecoverOnly = false);
