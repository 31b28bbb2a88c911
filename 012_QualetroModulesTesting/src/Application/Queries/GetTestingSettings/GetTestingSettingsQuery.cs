/*
 * Query record asking for one project's testing settings DTO, keyed directly by the project's
 * public Guid.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestingSettings;

/// <summary>
/// Unlike the other queries here, access is checked on the project itself, and the record also
/// implements IProjectScoped.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetTestingSettingsQuery(
    long OrganizationId,
    Guid ProjectPublicId
) : IQuery<Contracts.Dtos.TestingSettingsDto>, IProjectScoped;
