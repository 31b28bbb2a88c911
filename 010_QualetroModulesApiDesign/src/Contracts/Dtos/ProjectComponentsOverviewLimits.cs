/*
 * Default cap of 10000 rows for the project components overview.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public static class ProjectComponentsOverviewLimits
{
    public const int DefaultMaxRows = 10000;
}
