using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Commands.CreateExternalService;

/// <summary>
/// Creates a shared ExternalService catalog entry.
/// Requires org-level catalog:write permission (project access not required for an org-shared catalog row).
/// </summary>
[RequirePermission("catalog:write")]
public record CreateExternalServiceCommand(
    long OrganizationId,
    string CatalogKey,
    string Name,
    string? BaseUrl,
    string? LogoUrl,
    string? Description,
    string? DocsUrl,
    long CreatorUserId
) : ICommand<ExternalServiceDto>;
