/*
 * The result returned when a portal build is triggered.
 */
using System;

namespace Qualetro.Modules.Documentation.Application.Commands.TriggerPortalBuild
{
    /// <summary>
    /// Holds the build id, status text, page count, file size in bytes and duration in
    /// milliseconds.
    /// </summary>
    public record TriggerPortalBuildResult(
        Guid BuildId,
        string Status,
        int PageCount,
        long FileSizeBytes,
        long DurationMs
    );
}
