/*
 * Pairs the built snapshot resources with warnings raised while building them.
 */
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Snapshots;

public sealed record SnapshotBuildResult(
    IReadOnlyList<SnapshotResource> Resources,
    IReadOnlyList<string> Warnings);
