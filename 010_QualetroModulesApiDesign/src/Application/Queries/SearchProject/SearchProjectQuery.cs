/*
 * Read-only query that searches one project for the Query text and yields a
 * ProjectSearchResultDto; Limit is 10 when the caller omits it.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.SearchProject;

/// <summary>
/// Declares the access this query needs: the "specs:read" permission and the Viewer project role.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record SearchProjectQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    long UserId,
    string Query,
    int Limit = 10) : IQuery<ProjectSearchResultDto>, IProjectScoped;
