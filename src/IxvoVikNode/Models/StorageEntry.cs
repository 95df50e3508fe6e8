/*
 * One stored file's metadata capture: its length and last write time, and its SHA-256 digest as
 * lowercase hex once verified.
 */
namespace IxvoVikNode.Models;

public sealed record StorageEntry(long Length, DateTime LastWriteTimeUtc, string? Sha256 = null);
