using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Domain.Entities;
using Qualetro.Modules.Security.Infrastructure.Data;

namespace Qualetro.Modules.Security.Infrastructure.Services;

/// <summary>
/// Maps findings to their DTOs with the runs' public ids and the users' public ids and names,
/// each loaded once for the whole list.
/// </summary>
public sealed class FindingDtoMapper(SecurityDbContext dbContext, IIdentityModule identityModule)
{
    public async Task<IReadOnlyList<SecurityFindingDto>> ToDtosAsync(IReadOnlyList<SecurityFinding> findings, CancellationToken ct)
    {
        var runIds = findings.SelectMany(f => new[] { f.ScanRunId, f.FirstSeenScanRunId }).Distinct().ToList();
        var runs = await dbContext.ScanRuns.AsNoTracking().Where(r => runIds.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, r => r.PublicId, ct);
        var userIds = findings.SelectMany(f => new[] { f.AssignedToUserId, f.ResolvedByUserId })
            .OfType<long>().Distinct().ToList();
        var users = userIds.Count == 0
            ? new Dictionary<long, Identity.Contracts.Dtos.UserBasicDto>()
            : (await identityModule.GetUsersByIdsAsync(userIds, ct)).ToDictionary(u => u.Id);

        return findings.Select(f => new SecurityFindingDto(
            f.PublicId,
            runs.GetValueOrDefault(f.ScanRunId),
            runs.GetValueOrDefault(f.FirstSeenScanRunId),
            f.ScannerId, f.OwaspCategory, f.Severity, f.Confidence, f.Status, f.Title, f.Description,
            f.Path, f.Method, f.ReproductionCurl, f.GuidanceId,
            f.AssignedToUserId is { } assigned ? users.GetValueOrDefault(assigned)?.PublicId : null,
            f.AssignedToUserId is { } named ? users.GetValueOrDefault(named)?.Name : null,
            f.ResolutionNotes, f.ResolvedAt,
            f.ResolvedByUserId is { } resolver ? users.GetValueOrDefault(resolver)?.PublicId : null,
            f.CreatedAt, f.ModifiedAt)).ToList();
    }

    public async Task<SecurityFindingDto> ToDtoAsync(SecurityFinding finding, CancellationToken ct) =>
        (await ToDtosAsync([finding], ct))[0];
}
