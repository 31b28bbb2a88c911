/*
 * Query record listing the extraction variables of one test suite in an organization.
 */
using MediatR;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetSuiteExtractionVariables;

/// <summary>
/// Needs tests:read, and project access is resolved through the suite named by TestSuitePublicId.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, nameof(TestSuitePublicId))]
public record GetSuiteExtractionVariablesQuery(
    long OrganizationId,
    Guid TestSuitePublicId
) : IQuery<IReadOnlyList<SuiteExtractionVariableDto>>;
