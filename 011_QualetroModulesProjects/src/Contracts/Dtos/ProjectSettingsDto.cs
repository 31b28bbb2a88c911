/*
 * Immutable project settings record with value equality; only DefaultEnvironmentId is nullable,
 * and every member must be supplied.
 */
namespace Qualetro.Modules.Projects.Contracts.Dtos;

public record ProjectSettingsDto(
    Guid Id,
    Guid? DefaultEnvironmentId,
    bool EnableMockServer,
    bool EnableApiTesting,
    bool EnableAutoDocumentation,
    string DefaultResponseFormat,
    int RequestTimeoutSeconds);
