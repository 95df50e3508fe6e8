/*
 * Lets tests find the repository root and run dotnet commands, returning the exit code with
 * standard output and standard error joined.
 */
using System.Diagnostics;

namespace IxvoVik.Tests;

/// <summary>Finds the repository root and runs the dotnet command for the tests that start programs.</summary>
internal static class Repository
{
    /// <summary>
    /// Resolved once, on first use, by walking up from the test output folder.
    /// </summary>
    public static string Root { get; } = Find(AppContext.BaseDirectory);

    /// <summary>
    /// Trimming the trailing separator first matters. Otherwise GetDirectoryName of "a/b/" gives
    /// "a/b" again and the walk never climbs.
    /// </summary>
    private static string Find(string folder) =>
        File.Exists(Path.Combine(folder, "IxvoVik.slnx")) ? folder : Find(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar))!);

    public static (int Code, string Output) Dotnet(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("dotnet", arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard error is read asynchronously while standard output is read to its end. A child
        // filling one pipe then cannot stall on the other.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
