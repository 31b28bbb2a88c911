/*
 * Semantic targets a breaking-change rule or diff can address.
 */
namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges;

public enum DiffTarget
{
    Endpoint,
    Parameter,
    Schema,
    Response,
    Metadata,
}
