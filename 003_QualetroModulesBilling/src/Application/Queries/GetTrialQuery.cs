using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Queries;

// Trial status is not permission-gated. [RequireOrgMembership] still
// ensures the caller belongs to this organization.
[RequireOrgMembership]
public record GetTrialQuery(long OrganizationId) : IQuery<TrialDto>;
