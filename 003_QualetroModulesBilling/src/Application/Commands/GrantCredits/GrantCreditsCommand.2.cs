/*
 * Command granting Amount credits of a CreditSource type to an organization, needing the app-admin
 * billing permission; its result carries NewBalance and a message.
 */
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Commands.GrantCredits;

[RequirePermission("app-admin:billing:manage")]
public record GrantCreditsCommand(
    long OrganizationId,
    CreditSource Type,
    int Amount,
    string? Description) : ICommand<GrantCreditsResult>;

public record GrantCreditsResult(int NewBalance, string Message);
