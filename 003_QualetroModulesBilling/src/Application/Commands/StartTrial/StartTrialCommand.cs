using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Commands.StartTrial;

/// <summary>
/// Starts the paid-feature trial for an org at the given tier. Requires
/// membership in the organization.
/// </summary>
[RequireOrgMembership]
public record StartTrialCommand(
	long OrganizationId,
	PlanTier TrialTier
) : ICommand<StartTrialResult>;
