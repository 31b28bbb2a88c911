/*
 * Query record asking for all of one organization's variables as a read-only list, behind the
 * governance permission.
 */
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Queries.GetOrgVariables;

[RequirePermission("org:manage-governance")]  // org-wide governance
public record GetOrgVariablesQuery(long OrganizationId) : IQuery<IReadOnlyList<OrgVariableDto>>;
