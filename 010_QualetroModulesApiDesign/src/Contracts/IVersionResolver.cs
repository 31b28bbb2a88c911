/*
 * Resolves a version identifier string within one spec, returning null when nothing resolves.
 */
namespace Qualetro.Modules.ApiDesign.Contracts;

using Qualetro.Modules.ApiDesign.Contracts.Dtos;

public interface IVersionResolver
{
    Task<ResolvedVersionDto?> ResolveVersionAsync(
        long specId,
        string versionIdentifier,
        CancellationToken ct = default);
}
