/*
 * Holds a mutable per-file record of a source path, relative path, optional hash and completion
 * flag, plus an empty exception type.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

internal sealed class Entry
{
    public Entry(string source, string relative)
    {
        Source = source;
        Relative = relative;
    }

    public string Source { get; set; }
    public string Relative { get; set; }
    /// <summary>
    /// The constructor leaves this null and Done false, so both start unset.
    /// </summary>
    public string? Hash { get; set; }
    public bool Done { get; set; }
}

internal sealed class StoppedException : Exception
{
}
