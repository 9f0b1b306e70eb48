using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TelvoZa.Services.Exceptions;

/// <summary>
/// A failed file or download step, carrying what the player reads and what to do next.
/// </summary>
public class PatchException : Exception
{
    public PatchFailureCategory Category { get; }
    public string UserMessage { get; }
    public string SuggestedAction { get; }
    public string? AffectedFile { get; }

    public PatchException(
        PatchFailureCategory category,
        string userMessage,
        string suggestedAction,
        string? affectedFile = null,
        Exception? cause = null)
        : base(userMessage, cause)
    {
        Category = category;
        UserMessage = userMessage;
        SuggestedAction = suggestedAction;
        AffectedFile = affectedFile;
    }

    /// <summary>
    /// Turns a raw failure into a categorised one with plain advice; the raw failure stays the
    /// inner exception.
    /// </summary>
    public static PatchException Classify(Exception exception, ILogger logger)
    {
        var classified = exception switch
        {
            // Disk full (ERROR_DISK_FULL, ERROR_HANDLE_DISK_FULL) is told apart from other I/O
            // failures, which are most often a file held open by the game or an antivirus.
            IOException io when io.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027) =>
                new PatchException(PatchFailureCategory.DiskSpace, "The drive is full.",
                    "Free up space, then click Retry.", cause: exception),
            UnauthorizedAccessException => new PatchException(PatchFailureCategory.AccessDeniedOrAntivirus,
                "Windows or your antivirus blocked a game file.",
                "Close the game, allow the launcher in your antivirus, then click Retry.", cause: exception),
            InvalidDataException => new PatchException(PatchFailureCategory.ChecksumMismatch,
                "The update files from the server are damaged.",
                "Click Retry. If it keeps happening, contact support.", cause: exception),
            HttpRequestException or SocketException or TaskCanceledException or TimeoutException =>
                new PatchException(PatchFailureCategory.Network, "Couldn't reach the update server.",
                    "Check your connection and click Retry.", cause: exception),
            IOException => new PatchException(PatchFailureCategory.AccessDeniedOrAntivirus,
                "A game file is in use or blocked.",
                "Close the game and other launcher windows, then click Retry.", cause: exception),
            _ => new PatchException(PatchFailureCategory.Unknown, "The update could not finish.",
                "Click Retry. If it keeps happening, contact support.", cause: exception)
        };
        logger.LogWarning(exception, "Patch failure classified as {Category}.", classified.Category);
        return classified;
    }
}
