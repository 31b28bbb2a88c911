using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Dto representing the resolved version of an endpoint.
/// </summary>
/// <param name="SpecVersionId">Internal ID of the resolved SpecVersion.</param>
/// <param name="SpecVersionPublicId">Public GUID of the resolved SpecVersion.</param>
/// <param name="VersionNumber">VersionNumber of the resolved SpecVersion.</param>
/// <param name="Alias">Alias of the resolved SpecVersion.</param>
/// <param name="Status">Status of the resolved SpecVersion.</param>
/// <param name="SunsetAt">Sunset date of the resolved SpecVersion.</param>
public record ResolvedVersionDto(
    long SpecVersionId,
    Guid SpecVersionPublicId,
    string VersionNumber,
    string Alias,
    VersionStatus Status,
    DateTime? SunsetAt
);
