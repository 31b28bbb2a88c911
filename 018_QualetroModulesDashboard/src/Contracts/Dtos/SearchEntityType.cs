/*
 * Declares eight entity kinds under SearchEntityType.
 */
namespace Qualetro.Modules.Dashboard.Contracts.Dtos;

public enum SearchEntityType
{
    /// <summary>
    /// Values are implicit and numbered from zero in declaration order, so reordering or inserting
    /// members changes them.
    /// </summary>
    Project,
    ApiSpecification,
    Endpoint,
    Schema,
    TestSuite,
    MockRule,
    OrganizationDoc,
    EndpointTag
}
