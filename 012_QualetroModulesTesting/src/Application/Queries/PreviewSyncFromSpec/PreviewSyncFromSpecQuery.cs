/*
 * Asks for a preview of syncing one test case from its spec, answered as a SyncPreviewDto, with an
 * optional environment left null by default.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Application.Queries.PreviewSyncFromSpec;

/// <summary>
/// Unlike the suite queries, project access here is resolved through the test case named by this
/// record's TestCasePublicId property.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, "TestCasePublicId")]
public record PreviewSyncFromSpecQuery(
    long OrganizationId,
    Guid TestCasePublicId,
    Guid? EnvironmentPublicId = null
) : IQuery<SyncPreviewDto>;
