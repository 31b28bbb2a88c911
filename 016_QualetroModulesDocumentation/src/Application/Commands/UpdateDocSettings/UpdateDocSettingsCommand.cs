/*
 * Describes a request to change a documentation's settings, such as the versioning scheme,
 * approval rules, approvers and default code languages, with the updated documentation DTO as its
 * result type.
 */
using Qualetro.Modules.Documentation.Application.Queries.GetDocumentations;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.UpdateDocSettings;

/// <summary>
/// SchemaDisplayNames defaults to the string "short" when omitted, while ExpectedRowVersion and
/// SchemaDisplayNamePrefix default to null.
/// </summary>
[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateDocSettingsCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    VersionNumberingScheme VersioningScheme,
    bool RequireApproval,
    IReadOnlyList<Guid> ApproverUserPublicIds,
    string DefaultCodeLanguages,
    long OrganizationId,
    long ModifiedByUserId,
    byte[]? ExpectedRowVersion = null,
    string SchemaDisplayNames = "short",
    string? SchemaDisplayNamePrefix = null) : ICommand<DocumentationDto>, IProjectScoped;
