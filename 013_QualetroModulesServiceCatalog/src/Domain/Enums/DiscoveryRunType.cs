/*
 * Kinds of discovery run, one per source plus All.
 */
namespace Qualetro.Modules.ServiceCatalog.Domain.Enums;

public enum DiscoveryRunType
{
    TestCases,
    MockRules,
    SchemaRefs,
    All,
}
