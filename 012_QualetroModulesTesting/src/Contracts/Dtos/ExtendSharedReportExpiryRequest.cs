/*
 * Request body carrying one hour count, ExpiresInHours, for a shared report's expiry.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record ExtendSharedReportExpiryRequest(int ExpiresInHours);
