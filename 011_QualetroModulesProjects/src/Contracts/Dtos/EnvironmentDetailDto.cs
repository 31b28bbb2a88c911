/*
 * Environment record carrying its full list of variables rather than only a count of them.
 */
using Qualetro.Modules.Projects.Domain.Enums;

namespace Qualetro.Modules.Projects.Contracts.Dtos;

public record EnvironmentDetailDto(
    Guid Id,
    string Name,
    EnvironmentType Type,
    string? BaseUrl,
    DateTime CreatedAt,
    IReadOnlyList<EnvironmentVariableDto> Variables,
    bool FreezesVersion = false,
    bool IsDocsSource = false,
    bool IsMockSource = false,
    bool IsReadOnly = false
);
