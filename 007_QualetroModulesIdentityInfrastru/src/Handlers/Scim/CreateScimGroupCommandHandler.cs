/*
 * Creates a SCIM group for an organization found by slug, links any initial members that resolve
 * to that organization, writes an audit entry and returns the SCIM resource. The group is saved
 * once on its own and saved again only if at least one member matched. The member list resolved
 * here feeds the membership links, the audit detail and the returned resource alike, so all three
 * agree.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.Scim.CreateScimGroup;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

/// <summary>
/// Creates a SCIM Group and optionally pushes its initial members.
/// </summary>
public class CreateScimGroupCommandHandler : ICommandHandler<CreateScimGroupCommand, ScimGroupResource>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IScimBaseUrlProvider _baseUrlProvider;
    private readonly ISecurityAuditService _auditService;

    public CreateScimGroupCommandHandler(
        IdentityDbContext dbContext,
        IScimBaseUrlProvider baseUrlProvider,
        ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _baseUrlProvider = baseUrlProvider;
        _auditService = auditService;
    }

    public async Task<ScimGroupResource> Handle(CreateScimGroupCommand request, CancellationToken cancellationToken)
    {
        // The organization is resolved before the body is checked, so an unknown slug reports
        // not-found even when displayName is blank.
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.Slug == request.OrganizationSlug && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        var body = request.Request;
        if (string.IsNullOrWhiteSpace(body.DisplayName))
        {
            throw new ValidationException("displayName is required.", "SCIM_GROUP_DISPLAY_NAME_REQUIRED");
        }

        var group = ScimGroup.Create(organization.Id, body.DisplayName, body.ExternalId);
        _dbContext.ScimGroups.Add(group);
        // Saved first so the group has its id before the member links are added.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Member refs carry organization-member public ids; refs that do not parse or match no
        // member of this organization are dropped, as in PATCH.
        var publicIds = (body.Members ?? Array.Empty<ScimGroupMemberRef>())
            .Select(m => Guid.TryParse(m.Value, out var id) ? id : (Guid?)null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();

        // The query is skipped entirely when no ref parsed. Example: refs ["abc", g1, g1] give
        // publicIds [g1]; if g1 belongs to another organization the query returns nothing and
        // members stays empty.
        var members = publicIds.Count == 0
            ? new List<(long Id, Guid PublicId, string Email)>()
            : (await _dbContext.OrganizationMembers
                .Where(m => m.OrganizationId == organization.Id && publicIds.Contains(m.PublicId))
                .Select(m => new { m.Id, m.PublicId, m.User.Email })
                .ToListAsync(cancellationToken))
                .Select(m => (m.Id, m.PublicId, m.Email))
                .ToList();

        // With no matched members the second save is skipped, leaving the group with no links.
        if (members.Count > 0)
        {
            foreach (var member in members)
            {
                group.AddMember(member.Id);
            }

            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        // The details count matched members, not submitted refs, so three refs of which one
        // matched log members=1.
        await _auditService.LogAsync(
            "scim.group_created",
            "success",
            "scim",
            organizationId: organization.Id,
            targetEntityType: "ScimGroup",
            targetEntityId: group.PublicId.ToString(),
            details: $"members={members.Count}",
            cancellationToken: cancellationToken);

        // Resource members come from the resolved list, not from the group entity, and the base
        // URL is built from the organization slug.
        return ScimGroupMapper.ToResource(
            group,
            members.Select(m => (m.PublicId, m.Email)).ToList(),
            _baseUrlProvider.GetBaseUrl(organization.Slug));
    }
}
