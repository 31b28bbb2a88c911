/*
 * Carries a tax ID's type, value, status and tax-exempt setting as plain strings.
 */
namespace Qualetro.Modules.Billing.Contracts.Dtos;

public record TaxIdDto(string Type, string Value, string Status, string TaxExempt);
