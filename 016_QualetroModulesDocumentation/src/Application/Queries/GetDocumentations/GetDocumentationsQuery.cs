/*
 * Declares a project-scoped query by project public ID and organization ID, marked for docs:read
 * and Viewer access, whose result wraps a DocumentationDto list.
 */
using System.Collections.Generic;
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocumentations;

[RequirePermission("docs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetDocumentationsQuery(Guid ProjectPublicId, long OrganizationId) : IQuery<GetDocumentationsResult>, IProjectScoped;

public record GetDocumentationsResult(List<DocumentationDto> Documentations);
