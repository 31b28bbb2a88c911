/*
 * Builds one page of an organization's secret audit log. Optional filters narrow a single query
 * step by step: project, action name, user and time range. A project or user that cannot be
 * resolved ends the request early with an empty page instead of dropping that filter. After
 * counting all matches, the page is loaded newest first, and the users behind its entries are
 * fetched from the identity module in one batched call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Application.Queries.GetSecretAuditLog;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class GetSecretAuditLogQueryHandler : IQueryHandler<GetSecretAuditLogQuery, SecretAuditLogPageDto>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IIdentityModule _identityModule;

    public GetSecretAuditLogQueryHandler(ProjectsDbContext dbContext, IIdentityModule identityModule)
    {
        _dbContext = dbContext;
        _identityModule = identityModule;
    }

    public async Task<SecretAuditLogPageDto> Handle(GetSecretAuditLogQuery request, CancellationToken cancellationToken)
    {
        var query = _dbContext.SecretAuditLogs
            .AsNoTracking()
            .Where(l => l.OrganizationId == request.OrganizationId);

        // Deleted projects are not matched, so filtering by a deleted project's id gives an empty
        // page. The early empty result echoes request.Page and request.PageSize as sent, without
        // the clamping applied further down.
        if (request.ProjectPublicId.HasValue)
        {
            var project = await _dbContext.Projects.AsNoTracking()
                .FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId.Value && !p.IsDeleted, cancellationToken);

            if (project is not null)
                query = query.Where(l => l.ProjectId == project.Id);
            else
                return new SecretAuditLogPageDto([], 0, request.Page, request.PageSize);
        }

        // The action name is matched ignoring case; a value that does not parse as a
        // SecretAuditAction adds no filter, so entries with every action are returned.
        if (!string.IsNullOrWhiteSpace(request.ActionFilter) &&
            Enum.TryParse<SecretAuditAction>(request.ActionFilter, true, out var action))
        {
            query = query.Where(l => l.Action == action);
        }

        if (request.UserPublicIdFilter.HasValue)
        {
            var filterUserId = await _identityModule.GetUserIdByPublicIdAsync(
                request.UserPublicIdFilter.Value, request.OrganizationId, cancellationToken);

            if (!filterUserId.HasValue)
                return new SecretAuditLogPageDto([], 0, request.Page, request.PageSize);

            query = query.Where(l => l.UserId == filterUserId.Value);
        }

        if (request.From.HasValue)
            query = query.Where(l => l.Timestamp >= request.From.Value);

        if (request.To.HasValue)
            query = query.Where(l => l.Timestamp <= request.To.Value);

        // Counted before paging, so totalCount covers every matching entry, not just the returned
        // page.
        var totalCount = await query.CountAsync(cancellationToken);

        // Page is at least 1 and page size is kept within 1..100; for example, page 3 with size 20
        // skips 40 entries and takes 20.
        var page     = Math.Max(1, request.Page);
        var pageSize = Math.Clamp(request.PageSize, 1, 100);

        var entries = await query
            .OrderByDescending(l => l.Timestamp)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);

        // Distinct user ids from this page only go to the identity module, so one lookup covers
        // all entries.
        var userIds  = entries.Select(e => e.UserId).Distinct();
        var users    = await _identityModule.GetUsersByIdsAsync(userIds, cancellationToken);
        var userMap  = users.ToDictionary(u => u.Id);

        var items = entries.Select(e =>
        {
            // An entry whose user the identity module did not return gets null user id and name
            // instead of failing.
            var user = userMap.GetValueOrDefault(e.UserId);

            // Action and scope are sent as lowercase enum names, for example "created".
            return new SecretAuditLogDto(
                e.PublicId,
                e.Timestamp,
                user?.PublicId,
                user?.Name,
                e.Action.ToString().ToLowerInvariant(),
                e.VariableKey,
                e.Scope.ToString().ToLowerInvariant(),
                e.IpAddress);
        }).ToList();

        return new SecretAuditLogPageDto(items, totalCount, page, pageSize);
    }
}
