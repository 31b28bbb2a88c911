/*
 * Anonymous counterpart to GetDocumentationQuery, taking the same three IDs and returning the same
 * DocumentationDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetDocumentation;

/// <summary>
/// No access attributes or project-scoped marker here; the attribute text says the handler returns
/// only published, public versions of public specs.
/// </summary>
[AllowAnonymousRequest(
    "Public docs portal: handler restricts to published versions with PublishTarget=Public "
        + "and spec AccessLevel=Public."
)]
public record GetPublicDocumentationQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId
) : IQuery<DocumentationDto>;
