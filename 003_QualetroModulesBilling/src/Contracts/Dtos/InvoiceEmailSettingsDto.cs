/*
 * Carries invoice email settings: an optional primary address, an enabled flag and CC addresses.
 */
namespace Qualetro.Modules.Billing.Contracts.Dtos;

public record InvoiceEmailSettingsDto(string? PrimaryEmail, bool Enabled, List<string> CcEmails);
