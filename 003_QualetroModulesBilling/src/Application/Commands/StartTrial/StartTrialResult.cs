/*
 * Outcome of starting a trial: its ID, expiry time, tier and remaining days.
 */
using Qualetro.Modules.Billing.Domain.Enums;

namespace Qualetro.Modules.Billing.Application.Commands.StartTrial;

public record StartTrialResult(
	Guid TrialId,
	DateTime ExpiresAt,
	PlanTier TrialTier,
	int DaysRemaining
);
