using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Shared.Enums;

namespace Qualetro.Modules.Documentation.Infrastructure.Services;

/// <summary>Result of a documentation release.</summary>
public sealed record DocReleaseResult(
    bool Published,
    Guid? DocPublicId,
    Guid? DocVersionPublicId,
    int? DocVersionNumber,
    DocReleaseSyncAction SyncAction,
    DocVisibility Visibility,
    DocReleaseBuildOutcome BuildOutcome,
    string? SkippedReason);
