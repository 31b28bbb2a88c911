/*
 * Adds a documentation entry to an organization that is looked up by public id. The type and
 * optional visibility strings are parsed case-insensitively, with a missing or empty visibility
 * becoming Both. A slug unique within the organization is chosen, and the doc is placed after the
 * highest existing order. The doc is then saved and returned as a detail DTO.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.CreateOrganizationDoc;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Handles creating a new organization document.
/// </summary>
public class CreateOrganizationDocCommandHandler : ICommandHandler<CreateOrganizationDocCommand, OrganizationDocDetailDto>
{
    private readonly IdentityDbContext _dbContext;

    public CreateOrganizationDocCommandHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<OrganizationDocDetailDto> Handle(CreateOrganizationDocCommand request, CancellationToken cancellationToken)
    {
        // Check if organization exists
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

        if (organization == null)
        {
            throw new NotFoundException($"Organization {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");
        }

        // Parse type
        if (!Enum.TryParse<OrganizationDocType>(request.Type, true, out var docType))
        {
            // Because parsing ignores case, a lowercase member name matches its member; any other
            // text fails with INVALID_DOC_TYPE.
            throw new Shared.Exceptions.ValidationException($"Invalid document type: {request.Type}", "INVALID_DOC_TYPE");
        }

        // Parse visibility — default to Both when omitted.
        var visibility = Shared.Enums.DocVisibility.Both;
        // Only a non-empty visibility is parsed and a failed parse throws, so the Both default
        // survives only when the field is null or empty.
        if (!string.IsNullOrEmpty(request.Visibility)
            && !Enum.TryParse(request.Visibility, true, out visibility))
        {
            throw new Shared.Exceptions.ValidationException(
                $"Invalid visibility: {request.Visibility}", "INVALID_VISIBILITY");
        }

        // Create entity
        var doc = OrganizationDoc.Create(
            organization.Id,
            docType,
            request.Title,
            request.Content,
            visibility);

        // Ensure slug is unique within the organization
        var baseSlug = doc.Slug;
        // The first candidate is the slug OrganizationDoc.Create derived, and suffixed forms are
        // tried only after it collides.
        var slug = baseSlug;
        var counter = 1;

        // Uniqueness is checked per organization, so another organization may hold the same slug.
        // If "intro" and "intro-1" already exist here, the loop ends on "intro-2".
        while (await _dbContext.OrganizationDocs.AnyAsync(
            d => d.OrganizationId == organization.Id && d.Slug == slug,
            cancellationToken))
        {
            slug = $"{baseSlug}-{counter}";
            counter++;
            // The limit is checked after the next candidate is built. The base slug and suffixes
            // -1 through -99 are tested before SLUG_GENERATION_FAILED is thrown.
            if (counter > 100)
            {
                throw new ConflictException("Could not generate unique slug for documentation.", "SLUG_GENERATION_FAILED");
            }
        }

        if (slug != baseSlug)
        {
            // The entity is rebuilt through CreateWithSlug with the same fields and the chosen
            // slug.
            doc = OrganizationDoc.CreateWithSlug(
                organization.Id,
                docType,
                request.Title,
                slug,
                request.Content,
                visibility);
        }

        // Assign order at the end
        var maxOrder = await _dbContext.OrganizationDocs
            .Where(d => d.OrganizationId == organization.Id)
            .MaxAsync(d => (int?)d.Order, cancellationToken) ?? -1;
        
        // The nullable cast makes MaxAsync return null for an organization with no docs, so its
        // first doc gets order 0. With orders 0, 1 and 4 present, the new doc gets 5.
        doc.SetOrder(maxOrder + 1);

        // Set audit fields
        doc.SetCreated(request.CreatorUserId);

        _dbContext.OrganizationDocs.Add(doc);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The DTO is built from the entity after saving, so it reflects the final slug and order.
        return new OrganizationDocDetailDto(
            doc.PublicId,
            doc.Type.ToString(),
            doc.Title,
            doc.Slug,
            doc.Content,
            doc.Order,
            doc.IsPublished,
            doc.Visibility.ToString(),
            doc.CreatedAt,
            doc.ModifiedAt);
    }
}
