/*
 * Query message asking what uses one shared schema inside an organization's project; the answer is
 * a list of UsedByDto entries.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetSharedSchemaUsedBy;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSharedSchemaUsedByQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SharedSchemaPublicId
) : IQuery<List<UsedByDto>>, IProjectScoped;
