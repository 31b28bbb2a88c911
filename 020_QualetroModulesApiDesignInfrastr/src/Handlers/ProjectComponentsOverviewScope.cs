/*
 * Data records that hold lists of internal long spec and version ids, plus maps from those ids to
 * public ids, names and version numbers.
 */
namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

internal sealed record OverviewSpec(Guid PublicId, string Name);

internal sealed record OverviewVersion(Guid PublicId, string VersionNumber);

internal sealed record ProjectComponentsOverviewScope(
    List<long> SpecIds,
    List<long> LatestVersionIds,
    Dictionary<long, OverviewSpec> SpecsById,
    Dictionary<long, OverviewVersion> VersionsById);
