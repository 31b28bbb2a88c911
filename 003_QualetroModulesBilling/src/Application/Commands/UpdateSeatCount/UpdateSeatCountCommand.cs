/*
 * Asks to set one organization's seat count; as a plain ICommand it declares no result.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Commands.UpdateSeatCount;

[RequirePermission("billing:manage")]
public record UpdateSeatCountCommand(
    long OrganizationId,
    int NewSeatCount
) : ICommand;
