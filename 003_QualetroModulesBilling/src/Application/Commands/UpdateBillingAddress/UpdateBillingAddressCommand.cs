/*
 * Requests an update of an organization's billing address fields, gated by billing:manage,
 * answering with a BillingAddressDto.
 */
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Commands.UpdateBillingAddress;

/// <summary>
/// Every address field is nullable, so a caller may pass null for any part.
/// </summary>
[RequirePermission("billing:manage")]
public record UpdateBillingAddressCommand(
	long OrganizationId,
	string? CompanyName,
	string? AddressLine1,
	string? AddressLine2,
	string? City,
	string? State,
	string? PostalCode,
	string? Country
) : ICommand<BillingAddressDto>;
