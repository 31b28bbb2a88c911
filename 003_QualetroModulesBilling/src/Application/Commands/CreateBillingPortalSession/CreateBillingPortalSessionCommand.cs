/*
 * Command carrying an organization and a return URL; its result record holds a single portal URL
 * string.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Commands.CreateBillingPortalSession;

[RequirePermission("billing:manage")]
public record CreateBillingPortalSessionCommand(
    long OrganizationId, string ReturnUrl) : ICommand<CreateBillingPortalSessionResult>;

public record CreateBillingPortalSessionResult(string PortalUrl);
