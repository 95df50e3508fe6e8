/*
 * What a node's health check must answer: its identity, its data path and its version.
 */
namespace IxvoVikUpdater;

public sealed record ExpectedNodeHealth(string Identity, string DataPath, string? Version);
