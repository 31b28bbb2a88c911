using Qualetro.Modules.ServiceCatalog.Domain.Enums;

namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

/// <summary>Node type for architecture graph nodes.</summary>
public enum GraphNodeType
{
    /// <summary>
    /// Members carry no explicit values, so reordering them changes their underlying numbers.
    /// </summary>
    Project,
    ExternalService,
    Spec,
}
