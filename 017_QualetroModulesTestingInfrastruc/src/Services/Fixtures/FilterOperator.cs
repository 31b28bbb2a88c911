/*
 * Two comparison operators; Equals comes first, so it is the default value.
 */
namespace Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

public enum FilterOperator
{
    Equals,
    NotEquals
}
