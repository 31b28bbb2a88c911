/*
 * Contract that resolves a documentation's long id to its PortalUrlInfo.
 */
namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public interface IPortalUrlService
{
    Task<PortalUrlInfo> GetPortalUrlAsync(long documentationId, CancellationToken ct = default);
}
