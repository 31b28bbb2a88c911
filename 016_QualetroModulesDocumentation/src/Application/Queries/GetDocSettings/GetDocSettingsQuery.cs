/*
 * Declares a read query for a documentation's settings, keyed by project, documentation and
 * organization ids, together with the record it returns; attributes mark it as needing docs:read
 * permission and project access.
 */
using MediatR;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocSettings;

[RequirePermission("docs:read")]
[RequireProjectAccess]
public record GetDocSettingsQuery(Guid ProjectPublicId, Guid DocumentationPublicId, long OrganizationId)
    : IQuery<DocSettingsResult>, IProjectScoped;

/// <summary>
/// Trailing members are optional: RowVersion and SchemaDisplayNamePrefix default to null, and
/// SchemaDisplayNames defaults to "short".
/// </summary>
public record DocSettingsResult(
    VersionNumberingScheme VersioningScheme,
    bool RequireApproval,
    IReadOnlyList<DocSettingsApproverDto> Approvers,
    string DefaultCodeLanguages,
    string? RowVersion = null,
    string SchemaDisplayNames = "short",
    string? SchemaDisplayNamePrefix = null
);
