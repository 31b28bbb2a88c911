/*
 * Query record asking to preview a smart mock response body within a project identified directly
 * by ProjectPublicId, returning the rendered text.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.PreviewSmartMock;

[RequirePermission("mock-server:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record PreviewSmartMockQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    string? ResponseBody
) : IQuery<PreviewSmartMockResultDto>, IProjectScoped;
