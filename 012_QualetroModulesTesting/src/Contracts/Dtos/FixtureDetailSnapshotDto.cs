/*
 * Immutable record of one fixture's full state, holding its content both as raw text and as a JSON
 * string.
 */
using System;

namespace Qualetro.Modules.Testing.Contracts.Dtos
{
    public sealed record FixtureDetailSnapshotDto(
        Guid Id,
        string Name,
        string Format,
        string ContentRaw,
        string ContentJson,
        string? Description,
        string? Tags,
        int VersionNumber,
        DateTime CreatedAt,
        DateTime? ModifiedAt);
}
