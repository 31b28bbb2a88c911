/*
 * Input for updating project settings, with the same members as ProjectSettingsDto except Id.
 */
namespace Qualetro.Modules.Projects.Contracts.Dtos;

public record UpdateProjectSettingsRequest(
    Guid? DefaultEnvironmentId,
    bool EnableMockServer,
    bool EnableApiTesting,
    bool EnableAutoDocumentation,
    string DefaultResponseFormat,
    int RequestTimeoutSeconds);
