/*
 * Where a parameter is carried: path, query, header or cookie.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum ParameterLocation
{
    Path,
    Query,
    Header,
    Cookie,
}
