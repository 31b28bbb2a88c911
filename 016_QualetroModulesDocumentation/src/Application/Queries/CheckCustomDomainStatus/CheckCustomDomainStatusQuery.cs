using System.ComponentModel.DataAnnotations;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.CheckCustomDomainStatus;

/// <summary>
/// Query to check the verification status of a pending custom domain target.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record CheckCustomDomainStatusQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    [Range(1, long.MaxValue)] long OrganizationId) : IQuery<CheckCustomDomainStatusResult>, IProjectScoped;
