/*
 * Summary environment record that reports only how many variables exist, not the variables
 * themselves.
 */
using Qualetro.Modules.Projects.Domain.Enums;

namespace Qualetro.Modules.Projects.Contracts.Dtos;

public record EnvironmentDto(
    Guid Id,
    string Name,
    EnvironmentType Type,
    string? BaseUrl,
    DateTime CreatedAt,
    int VariableCount,
    bool FreezesVersion = false,
    bool IsDocsSource = false,
    bool IsMockSource = false,
    bool IsReadOnly = false
);
