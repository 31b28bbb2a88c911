/*
 * Request for a string export of one project's findings, with an optional status filter and
 * read-permission and project-access attributes.
 */
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Queries.ExportFindingsSarif;

[RequirePermission("security:read")]
[RequireProjectAccess]
public record ExportFindingsSarifQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    FindingStatus? Status) : IQuery<string>, IProjectScoped;
