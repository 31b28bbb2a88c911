/*
 * Immutable query record asking for the ContractTestSummaryDto of one test suite, identified
 * within an organization.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetContractTestSummary;

/// <summary>
/// The string argument must stay equal to the SuitePublicId property name below, so a rename has to
/// change both.
/// </summary>
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, "SuitePublicId")]
[RequirePermission("tests:read")]
public record GetContractTestSummaryQuery(
    long OrganizationId,
    Guid SuitePublicId) : IQuery<ContractTestSummaryDto>;
