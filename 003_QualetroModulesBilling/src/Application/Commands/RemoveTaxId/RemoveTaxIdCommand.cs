/*
 * Command to remove an organization's tax ID, gated by billing:manage, with no typed result.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Commands.RemoveTaxId;

[RequirePermission("billing:manage")]
public record RemoveTaxIdCommand(long OrganizationId) : ICommand;
