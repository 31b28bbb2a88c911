using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Shared;

namespace Qualetro.Modules.Documentation.Infrastructure.Services;

/// <summary>
/// Result of trying to start the publish build after a release.
/// </summary>
public enum DocReleaseBuildOutcome
{
    /// <summary>A Publish build was enqueued.</summary>
    Started,

    /// <summary>A build was already in flight (Queued/Processing/Live).</summary>
    AlreadyRunning,

    /// <summary>Kickoff or enqueue failed.</summary>
    Failed,

    /// <summary>The spec has no version.</summary>
    Skipped
}

/// <summary>
/// What the release did to the project portal; only Created is the first-release case that unlocks
/// the checklist step.
/// </summary>
public enum DocReleaseSyncAction
{
    /// <summary>First release — the project portal was created and published (unlocks the checklist "Portal" step).</summary>
    Created,

    /// <summary>Another project's portal was cloned into a new subdomain.</summary>
    Cloned,

    /// <summary>The pinned API was added to an existing portal as an embedded version.</summary>
    Embedded,

    /// <summary>An already-embedded pinned version was refreshed to a newer release.</summary>
    Refreshed,

    /// <summary>The pinned release is already attached and unchanged — nothing to do.</summary>
    AlreadyCurrent
}
