using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Queries.RevealOrgVariable;

/// <summary>
/// Query to reveal the value of an organization-level variable.
/// Requires org:manage-governance permission.
/// </summary>
[RequirePermission("org:manage-governance")]
public record RevealOrgVariableQuery(
    Guid VariablePublicId,
    long OrganizationId
) : IQuery<RevealedOrgVariableDto>;
