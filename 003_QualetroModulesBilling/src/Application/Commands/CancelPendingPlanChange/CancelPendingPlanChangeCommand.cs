/*
 * Command record naming the organization whose pending plan change is cancelled; it declares no
 * result type.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Commands.CancelPendingPlanChange;

[RequirePermission("billing:manage")]
public record CancelPendingPlanChangeCommand(long OrganizationId) : ICommand;
