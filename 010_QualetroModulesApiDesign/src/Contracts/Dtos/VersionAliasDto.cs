/*
 * Record that pairs a version's id and number with an alias, a status and an optional sunset time.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record VersionAliasDto(
    Guid          VersionId,
    string        VersionNumber,
    string        Alias,
    VersionStatus Status,
    DateTime?     SunsetAt
);
