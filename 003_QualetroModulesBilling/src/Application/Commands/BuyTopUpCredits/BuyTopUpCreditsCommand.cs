/*
 * Command to buy a top-up credit pack for an organization, requiring the billing:manage
 * permission.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Commands.BuyTopUpCredits;

[RequirePermission("billing:manage")]
public record BuyTopUpCreditsCommand(long OrganizationId, int PackSize, string SuccessUrl, string CancelUrl) : ICommand<BuyTopUpCreditsResult>;
