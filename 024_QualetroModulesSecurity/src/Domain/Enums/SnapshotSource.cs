/*
 * Three snapshot origins; EndOfDay is value 0, so it is the default.
 */
namespace Qualetro.Modules.Security.Domain.Enums;

public enum SnapshotSource
{
    EndOfDay,
    LatestScan,
    Manual,
}
