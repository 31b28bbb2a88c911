/*
 * Governance metrics for projects and specs: documentation coverage, versioning discipline,
 * endpoint counts, publicly published specs, cross-project schema references and fixture example
 * consumers. Project-level and spec-level methods return the same DTO types.
 */
namespace Qualetro.Modules.ApiDesign.Contracts;

using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Modules;

public interface IApiDesignGovernance
{
    Task<IReadOnlyList<FixtureConsumerDto>> FindFixtureExampleConsumersAsync(
        long projectId,
        string fixtureName,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CrossProjectSchemaRefDto>> GetCrossProjectSchemaRefsAsync(
        long projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes any IEnumerable of project ids and returns an int count per long key;
    /// GetEndpointCountsBySpecAsync is the spec-level twin.
    /// </summary>
    Task<IReadOnlyDictionary<long, int>> GetEndpointCountsByProjectAsync(
        IEnumerable<long> projectIds,
        CancellationToken cancellationToken = default);

    Task<DocumentationCoverageDto> GetDocumentationCoverageAsync(
        long projectId,
        CancellationToken cancellationToken = default);

    Task<VersioningDisciplineDto> GetVersioningDisciplineAsync(
        long projectId,
        CancellationToken cancellationToken = default);

    Task<DocumentationCoverageDto> GetSpecDocumentationCoverageAsync(
        long specId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<long, int>> GetEndpointCountsBySpecAsync(
        IEnumerable<long> specIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a read-only set of long ids, taking an IReadOnlyCollection where the count methods
    /// take IEnumerable.
    /// </summary>
    Task<IReadOnlySet<long>> GetPubliclyPublishedSpecIdsAsync(
        IReadOnlyCollection<long> specIds,
        CancellationToken cancellationToken = default);

    Task<VersioningDisciplineDto> GetSpecVersioningDisciplineAsync(
        long specId,
        CancellationToken cancellationToken = default);
}
