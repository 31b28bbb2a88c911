/*
 * Requests a credit grant to an organization, naming the acting admin and a reason, answered with
 * GrantCreditsResult.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Commands.GrantCredits;

[RequirePermission("billing:manage")]
public record GrantCreditsCommand(
	long OrganizationId,
	long AdminUserId,
	int Credits,
	string Reason
) : ICommand<GrantCreditsResult>;
