/*
 * Bundles endpoint, schema and component usage lists with a count into one record.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// TotalCount is stored as given, not computed from the lists.
/// </summary>
public record SchemaUsageDto(
    List<SchemaUsageItemDto> Usages,
    List<SchemaUsageSchemaItemDto> SchemaUsages,
    List<SchemaUsageComponentItemDto> ComponentUsages,
    int TotalCount);

/// <summary>
/// StatusCode is nullable, so an item may carry no status.
/// </summary>
public record SchemaUsageItemDto(
    Guid EndpointId,
    string Method,
    string Path,
    string UsageType,
    int? StatusCode);

public record SchemaUsageSchemaItemDto(
    Guid SchemaId,
    string SchemaName,
    string PropertyName);

public record SchemaUsageComponentItemDto(
    Guid ComponentId,
    string ComponentName,
    string ComponentType);
