/*
 * Immutable fixture summary with an entry count instead of content; IsArrayRoot and
 * LinkedSchemaPublicId default to false and null when omitted.
 */
using System;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Contracts.Dtos
{
    public record FixtureDto(
        Guid Id,
        string Name,
        string? Description,
        FixtureFormat Format,
        int VersionNumber,
        int EntryCount,
        string? Tags,
        DateTime CreatedAt,
        DateTime? ModifiedAt,
        bool IsArrayRoot = false,
        Guid? LinkedSchemaPublicId = default);
}
