/*
 * Ascending impact scale, None being zero, plus the kinds of endpoint change analyzed.
 */
namespace Qualetro.Modules.ServiceCatalog.Domain.Enums;

public enum ImpactSeverity
{
    None,
    Low,
    Medium,
    High,
    Critical,
}

public enum EndpointChangeType
{
    PropertyRemoved,
    PropertyTypeChanged,
    RequiredFieldAdded,
    ResponseSchemaChanged,
    PathChanged,
    MethodChanged,
}
