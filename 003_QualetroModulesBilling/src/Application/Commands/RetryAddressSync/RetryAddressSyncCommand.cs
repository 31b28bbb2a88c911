/*
 * Asks to retry syncing an organization's billing address, gated by billing:manage, answering with
 * a BillingAddressDto.
 */
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Commands.RetryAddressSync;

[RequirePermission("billing:manage")]
public record RetryAddressSyncCommand(long OrganizationId) : ICommand<BillingAddressDto>;
