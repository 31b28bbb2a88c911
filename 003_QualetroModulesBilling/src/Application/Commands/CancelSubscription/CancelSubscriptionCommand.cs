/*
 * Command record for cancelling an organization's subscription; Immediate defaults to false when
 * the caller omits it.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Commands.CancelSubscription;

[RequirePermission("billing:manage")]
public record CancelSubscriptionCommand(
    long OrganizationId, bool Immediate = false) : ICommand;
