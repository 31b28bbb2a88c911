/*
 * Requests the folder list of one project as a TestSuiteFolderListDto, keyed by ProjectPublicId,
 * which the record carries itself as an IProjectScoped request.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestSuiteFolders;

[RequirePermission("tests:read")]
[RequireProjectAccess]
public record GetTestSuiteFoldersQuery(
    long OrganizationId,
    Guid ProjectPublicId
) : IQuery<TestSuiteFolderListDto>, IProjectScoped;
