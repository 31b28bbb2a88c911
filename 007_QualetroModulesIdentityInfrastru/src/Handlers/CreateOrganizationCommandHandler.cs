using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.CreateOrganization;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Environment;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Events;
using Qualetro.Shared.Regions;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Handler for creating new organizations.
/// Creates organization with creator as Owner within a database transaction.
/// </summary>
public class CreateOrganizationCommandHandler : ICommandHandler<CreateOrganizationCommand, OrganizationDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IPublisher _publisher;
    private readonly IRegionContext _regionContext;
    private readonly IEnvironmentContext _environmentContext;
    private readonly IOrganizationSlugLookupCache _slugLookupCache;
    private readonly IAuth0ManagementService _auth0;

    public CreateOrganizationCommandHandler(
        IdentityDbContext dbContext,
        IPublisher publisher,
        IRegionContext regionContext,
        IEnvironmentContext environmentContext,
        IOrganizationSlugLookupCache slugLookupCache,
        IAuth0ManagementService auth0)
    {
        _dbContext = dbContext;
        _publisher = publisher;
        _regionContext = regionContext;
        _environmentContext = environmentContext;
        _slugLookupCache = slugLookupCache;
        _auth0 = auth0;
    }

    /// <summary>
    /// Enforces one organization per creator, then picks a slug either from the request or from the
    /// name, and hands off to FinalizeCreationAsync.
    /// </summary>
    public async Task<OrganizationDto> Handle(CreateOrganizationCommand request, CancellationToken cancellationToken)
    {
        // Enforce one organization per user. IgnoreQueryFilters bypasses the
        // global filters; !m.Organization.IsDeleted skips deleted organizations.
        var alreadyHasOrg = await _dbContext.OrganizationMembers
            .IgnoreQueryFilters()
            .AsNoTracking()
            .AnyAsync(m => m.UserId == request.CreatorUserId
                        && !m.Organization.IsDeleted,
                cancellationToken);

        if (alreadyHasOrg)
        {
            throw new ConflictException(
                "User already belongs to an organization. Leave your current organization first.",
                "USER_ALREADY_HAS_ORGANIZATION");
        }

        // Determine region from the current deployment's region context
        var region = _regionContext.CurrentRegion;

        string slug;

        // If slug is provided explicitly, validate and use it
        if (!string.IsNullOrWhiteSpace(request.Slug))
        {
            // Reserved-name and suffix checks run on the lowercased slug before the environment
            // suffix is added, so a user cannot type the suffix in themselves.
            slug = request.Slug.ToLowerInvariant();

            // Check reserved slugs (always block regardless of environment)
            if (ReservedSlugs.IsReserved(slug))
            {
                throw new ValidationException(
                    $"The slug '{slug}' is reserved. Please choose a different name.",
                    "SLUG_RESERVED");
            }

            // Check reserved suffixes
            if (ReservedSlugs.HasReservedSuffix(slug))
            {
                throw new ValidationException(
                    "Slugs ending with environment suffixes like '-dev' or '-staging' are reserved.",
                    "SLUG_RESERVED_SUFFIX");
            }

            // Append environment suffix for dev/staging URL-based tenant resolution.
            var suffix = _environmentContext.TenantSlugSuffix;
            if (suffix != null)
            {
                // For example "acme" becomes "acme-dev" when the suffix is "-dev"; the taken check
                // below then runs on the suffixed form.
                slug = $"{slug}{suffix}";
            }

            // Check if explicit slug is already taken
            var slugTaken = await _dbContext.Organizations
                .AnyAsync(o => o.Slug == slug && !o.IsDeleted, cancellationToken);

            // An explicit slug that is taken is rejected, never given a counter the way a
            // generated slug is.
            if (slugTaken)
            {
                throw new ConflictException(
                    $"The slug '{slug}' is already taken. Please choose a different name.",
                    "SLUG_TAKEN");
            }

            // Create organization with explicit slug
            var orgWithSlug = Organization.CreateWithSlug(
                request.Name,
                slug,
                request.Description,
                request.UsageType,
                region,
                request.Utm);

            // Finalize creation (transaction, member, event)
            return await FinalizeCreationAsync(orgWithSlug, request, cancellationToken);
        }

        // Auto-generate slug from name and handle collisions
        var organization = Organization.Create(
            request.Name,
            request.Description,
            request.UsageType,
            region,
            request.Utm);

        // The collision loop works on the suffixed slug, so generated slugs read like "acme-dev",
        // then "acme-dev-1" and "acme-dev-2".
        slug = organization.Slug;

        // Append environment suffix before collision handling
        var autoSuffix = _environmentContext.TenantSlugSuffix;
        if (autoSuffix != null)
        {
            slug = $"{slug}{autoSuffix}";
        }

        var baseSlug = slug;
        var counter = 1;

        // Deleted organizations are left out of the check, so their slug can be reused;
        // FinalizeCreationAsync then releases it on the old rows.
        while (await _dbContext.Organizations.AnyAsync(
            o => o.Slug == slug && !o.IsDeleted,
            cancellationToken))
        {
            // The counter is added to the base each time, not stacked, giving "acme-1" and
            // "acme-2" rather than "acme-1-2".
            slug = $"{baseSlug}-{counter}";
            counter++;

            // Safety limit to prevent infinite loop
            if (counter > 100)
            {
                // The loop stops after 99 numbered tries; the last suffix tried is -99.
                throw new ConflictException(
                    "Could not generate unique slug for organization.",
                    "SLUG_GENERATION_FAILED");
            }
        }

        // If slug changed due to collision, create a new organization with the unique slug
        if (slug != organization.Slug)
        {
            // This also runs when only the environment suffix changed the slug, since the entity
            // from Create holds the slug without it.
            organization = Organization.CreateWithSlug(
                request.Name,
                slug,
                request.Description,
                request.UsageType,
                region,
                request.Utm);
        }

        // Finalize creation (transaction, member, event)
        return await FinalizeCreationAsync(organization, request, cancellationToken);
    }

    /// <summary>
    /// Releases the slug from deleted organizations, clears the creator's old memberships, then
    /// saves the organization and its Owner together.
    /// </summary>
    private async Task<OrganizationDto> FinalizeCreationAsync(
        Organization organization,
        CreateOrganizationCommand request,
        CancellationToken cancellationToken)
    {
        // Release orphaned slugs before the transaction
        var deletedOrgsWithSlug = await _dbContext.Organizations
            .Where(o => o.Slug == organization.Slug && o.IsDeleted)
            .ToListAsync(cancellationToken);

        foreach (var deletedOrg in deletedOrgsWithSlug)
        {
            // These changes are tracked and written by the first SaveChangesAsync inside the
            // transaction, together with the new organization.
            deletedOrg.ReleaseSlugForReuse();
        }

        // Clean up orphaned OrganizationMember records from previously deleted organizations.
        // IgnoreQueryFilters is needed so members hidden by the global filters are found too.
        var orphanedMembers = await _dbContext.OrganizationMembers
            .IgnoreQueryFilters()
            .Where(m => m.UserId == request.CreatorUserId)
            .ToListAsync(cancellationToken);

        // Only organizations already marked deleted remain for these members, since the creator
        // was checked above to belong to no live one.
        if (orphanedMembers.Count > 0)
        {
            _dbContext.OrganizationMembers.RemoveRange(orphanedMembers);
        }

        organization.SetCreated(request.CreatorUserId);

        // Create organization and initial member in a transaction
        // Use execution strategy for resilient connections
        var strategy = _dbContext.Database.CreateExecutionStrategy();
        // The whole transaction sits inside the execution strategy so a retry repeats both saves
        // as one unit.
        await strategy.ExecuteAsync(async () =>
        {
            await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                // Save organization
                _dbContext.Organizations.Add(organization);
                // The first save assigns organization.Id, which the Owner member below needs.
                await _dbContext.SaveChangesAsync(cancellationToken);

                // Create Owner member
                var member = OrganizationMember.Create(
                    organization.Id,
                    request.CreatorUserId,
                    Qualetro.Shared.Authorization.MemberRole.Owner);

                member.SetCreated(request.CreatorUserId);
                _dbContext.OrganizationMembers.Add(member);
                await _dbContext.SaveChangesAsync(cancellationToken);

                // Without this commit nothing is kept; disposing the transaction rolls back the
                // organization and the member together.
                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                // Transaction is rolled back in DisposeAsync
                throw;
            }
        });

        // Evict the new slug from the lookup cache
        _slugLookupCache.Evict(organization.Slug);

        // Publish domain event for module communication
        await _publisher.Publish(
            new OrganizationCreatedEvent
            {
                OrganizationId = organization.Id,
                OrganizationName = organization.Name,
                OrganizationSlug = organization.Slug,
                CreatorUserId = request.CreatorUserId
            },
            cancellationToken);

        // Sync Region to Auth0 user app_metadata for routing
        var creatorAuth0Id = await _dbContext.Users
            .AsNoTracking()
            .Where(u => u.Id == request.CreatorUserId)
            .Select(u => u.Auth0Id)
            .FirstOrDefaultAsync(cancellationToken);

        // The Auth0 update is skipped when the creator has no Auth0 id; the organization is
        // already committed either way.
        if (!string.IsNullOrEmpty(creatorAuth0Id))
        {
            await _auth0.UpdateUserAppMetadataRegionAsync(creatorAuth0Id, organization.Region, cancellationToken);
            await _auth0.UpdateUserAppMetadataOrgIdAsync(creatorAuth0Id, organization.PublicId, cancellationToken);
        }

        return new OrganizationDto(
            organization.PublicId,
            organization.Name,
            organization.Slug,
            organization.Description,
            organization.LogoUrl,
            organization.UsageType,
            organization.CreatedAt);
    }
}
