using System.Collections.Generic;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// A standardized report returned after comparing a newly uploaded specification (from Swagger/OpenAPI) 
/// against an existing specification in the database.
/// It provides metrics and categorizes the newly mapped endpoints, so developers can easily
/// review similarity scores and fix highly-technical unmatched schemas localized in the draft tables.
/// </summary>
/// <param name="TotalProcessed">The total number of operations inspected inside the uploaded swagger.json document.</param>
/// <param name="TotalLinked">The total number of operations that contained schemas matched against the database.</param>
/// <param name="TotalUnmatched">The total number of operations or schemas that could NOT be matched to existing ones in the DB.</param>
/// <param name="LinkedRequestBodies">A list of resolved request bodies. The developer can review the SimilarityScore.</param>
/// <param name="LinkedResponses">A list of resolved responses. The developer can review the SimilarityScore.</param>
/// <param name="LinkedParameters">A list of resolved parameters. The developer can review the SimilarityScore.</param>
/// <param name="UnmatchedItems">A list of operations/schemas that need human review (e.g. they were pinned as complex or the key was duplicated).</param>
/// <param name="IsDryRun">Set to true to display metrics and conflicts without modifying or writing anything to the database.</param>
public record MigrationReportDto(
    int TotalProcessed,
    int TotalLinked,
    int TotalUnmatched,
    IReadOnlyList<LinkedItemDto> LinkedRequestBodies,
    IReadOnlyList<LinkedItemDto> LinkedResponses,
    IReadOnlyList<LinkedItemDto> LinkedParameters,
    IReadOnlyList<UnmatchedItemDto> UnmatchedItems,
    bool IsDryRun
);

/// <summary>
/// Represents an existing component (Request Body, Response, or Parameter) that was
/// successfully matched and linked to an endpoint in the newly uploaded specification migration.
/// </summary>
/// <param name="EndpointId">The public ID of the endpoint that owns this component.</param>
/// <param name="EndpointPath">The path (e.g. /api/v1/users) of the linked endpoint.</param>
/// <param name="EndpointMethod">The HTTP method (e.g. GET, POST) of the linked endpoint.</param>
/// <param name="SchemaName">The global schema name of the linked component.</param>
/// <param name="SimilarityScore">
/// The structural similarity score between the uploaded schema and the existing matched schema (0.0 to 1.0).
/// A score of 1.0 indicates an exact match.
/// </param>
public record LinkedItemDto(
    Guid EndpointId,
    string EndpointPath,
    string EndpointMethod,
    string SchemaName,
    double SimilarityScore);
