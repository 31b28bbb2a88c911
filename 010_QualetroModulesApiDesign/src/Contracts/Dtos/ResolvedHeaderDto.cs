namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// DTO for a resolved header after 3-layer resolution (Policy → Scheme → Operation).
/// </summary>
public record ResolvedHeaderDto(
    string Name,
    string SchemaType,
    string? SchemaFormat,
    string? Description,
    bool Required,
    string? Example,
    string Origin,
    string? PolicyName,
    Guid? HeaderComponentPublicId,
    Guid? PolicyPublicId,
    /// <summary>
    /// Which tier of the 3-layer resolution produced this header:
    /// Policy, Scheme, or Operation. Null when not applicable.
    /// </summary>
    string? OriginLevel = null);
