/*
 * Record giving an environment's type; name and base URL default to null.
 */
using Qualetro.Modules.Projects.Domain.Enums;

namespace Qualetro.Modules.Projects.Contracts.Dtos;

public record EnvironmentConfigDto(
    EnvironmentType Type,
    string? Name = null,
    string? BaseUrl = null
);
