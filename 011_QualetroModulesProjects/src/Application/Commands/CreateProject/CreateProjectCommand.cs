/*
 * Request to create a project in an organization for a creating user; handling it yields a
 * ProjectDetailDto.
 */
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.CreateProject;

/// <summary>
/// Omitted trailing arguments mean no environment configs, no mock server, no sample test data and
/// SampleDataSet.None.
/// </summary>
[RequirePermission("projects:write")]
public record CreateProjectCommand(
    long OrganizationId,
    string Name,
    string Description,
    long CreatorUserId,
    IReadOnlyList<EnvironmentConfigDto>? EnvironmentConfigs = null,
    bool IncludeMockServer = false,
    bool IncludeSampleTestData = false,
    SampleDataSet SampleDataSet = SampleDataSet.None
) : ICommand<ProjectDetailDto>;
