/*
 * Command record asking to import an organization fixture into a project under an alias; the
 * result is a ProjectFixtureImportDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.ImportOrgFixture;

/// <summary>
/// The caller needs tests:write and the Editor role on the project this IProjectScoped command
/// targets.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ImportOrgFixtureCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid OrgFixturePublicId,
    string Alias,
    long CreatorUserId) : ICommand<ProjectFixtureImportDto>, IProjectScoped;
