using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

// Endpoint row for a list of endpoints.
internal sealed record EndpointRow(
    Guid PublicId,
    string Path,
    HttpMethodType Method,
    string? Summary,
    string? OperationId,
    string? TagsJson,
    bool IsDeprecated,
    int ParameterCount,
    int ResponseCount,
    int SortOrder,
    long? FolderId,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    byte[] RowVersion,
    long? SpecVersionId);

// Endpoint row for a project's endpoint overview.
internal sealed record ProjectEndpointOverviewRow(
    Guid PublicId,
    long ApiSpecificationId,
    long? SpecVersionId,
    string Path,
    HttpMethodType Method,
    string? Summary,
    string? OperationId,
    string? TagsJson,
    bool IsDeprecated,
    int ParameterCount,
    int ResponseCount);
