/*
 * Two immutable records, where the response's defaults describe a complete, undenied, error-free
 * result and it can carry an optional stamp change.
 */
using System.Text.Json;
using IxvoVikNode.Models;
namespace IxvoVikNode.Services;

public sealed record StorageWorkerResponse(
    StorageEntry[] Entries,
    string? Error = null,
    bool Denied = false,
    bool Complete = true,
    JsonElement? Value = null,
    string? ErrorType = null,
    int ErrorCode = 0,
    string? ErrorPhase = null,
    string? ErrorKind = null,
    StorageWorkerStampChange? StampChange = null);
/// <summary>
/// Each before/after pair can be compared field by field, with write times held as raw tick counts.
/// </summary>
public sealed record StorageWorkerStampChange(
    long BeforeLength,
    long AfterLength,
    long BeforeWriteTicks,
    long AfterWriteTicks);
