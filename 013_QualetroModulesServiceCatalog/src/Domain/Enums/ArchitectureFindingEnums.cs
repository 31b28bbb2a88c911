/*
 * Severity levels and kinds of architecture findings; severity runs from Critical at zero.
 */
namespace Qualetro.Modules.ServiceCatalog.Domain.Enums;

public enum ArchitectureFindingSeverity
{
    Critical,
    Warning,
    Info,
}

public enum ArchitectureFindingType
{
    DeadService,
    CircularDependency,
    Hotspot,
}
