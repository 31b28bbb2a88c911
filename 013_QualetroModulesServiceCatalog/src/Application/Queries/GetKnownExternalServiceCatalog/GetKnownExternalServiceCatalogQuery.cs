/*
 * Query with no fields for the catalog of known external service entries, so any two instances
 * compare equal.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Queries.GetKnownExternalServiceCatalog;

[RequirePermission(Permissions.CatalogRead)]
public record GetKnownExternalServiceCatalogQuery : IQuery<IReadOnlyList<KnownExternalServiceEntryDto>>;
