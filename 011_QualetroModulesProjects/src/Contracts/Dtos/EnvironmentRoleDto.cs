/*
 * Environment record carrying both a numeric Id and a Guid PublicId.
 */
using Qualetro.Modules.Projects.Domain.Enums;

namespace Qualetro.Modules.Projects.Contracts.Dtos;

public record EnvironmentRoleDto(
    long Id,
    Guid PublicId,
    string Name,
    EnvironmentType Type,
    string? BaseUrl,
    bool FreezesVersion,
    bool IsDocsSource,
    bool IsMockSource,
    bool IsReadOnly = false
);
