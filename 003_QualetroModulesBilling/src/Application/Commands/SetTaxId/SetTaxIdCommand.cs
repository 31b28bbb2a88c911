/*
 * Sets an organization's tax ID from a type and value pair, gated by billing:manage, answering
 * with a TaxIdDto.
 */
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Commands.SetTaxId;

[RequirePermission("billing:manage")]
public record SetTaxIdCommand(
	long OrganizationId,
	string TaxIdType,
	string TaxIdValue
) : ICommand<TaxIdDto>;
