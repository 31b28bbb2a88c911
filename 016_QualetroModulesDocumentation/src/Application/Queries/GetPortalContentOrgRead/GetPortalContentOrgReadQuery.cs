using Qualetro.Modules.Documentation.Application.Queries.GetPortalContentRead;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalContentOrgRead;

/// <summary>
/// Variante do <see cref="Qualetro.Modules.Documentation.Application.Queries.GetPortalContentRead.GetPortalContentReadQuery"/>
/// que exige permissão de leitura de documentação (<c>docs:read</c>) + perfil mínimo
/// <c>Viewer</c> no projeto.
/// </summary>
[RequirePermission("docs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetPortalContentOrgReadQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid? DocVersionPublicId = null
) : IQuery<PortalContentReadDto>, IProjectScoped;
