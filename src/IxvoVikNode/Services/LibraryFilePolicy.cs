/*
 * Classifies library paths after turning backslashes into forward slashes, matching names
 * case-insensitively.
 */
namespace IxvoVikNode.Services;

public static class LibraryFilePolicy
{
    /// <summary>
    /// Any path segment can match, so files nested inside these folders count too.
    /// </summary>
    public static bool IsSystemDirectoryPath(string path)
        => path.Replace('\\', '/').Split('/').Any(part =>
            part.Equals("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase) ||
            part.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase));

    public static bool IsIgnored(string path)
    {
        var name = path.Replace('\\', '/').Split('/').LastOrDefault();
        return name?.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase) == true;
    }
}
