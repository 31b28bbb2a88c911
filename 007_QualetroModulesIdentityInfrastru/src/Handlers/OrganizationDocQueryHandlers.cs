/*
 * Four read-only query handlers serve an organization's documents from the identity database
 * context. Each first resolves the organization, by public id or by slug, and throws
 * NotFoundException with code ORGANIZATION_NOT_FOUND when none matches. It then scopes the
 * document query to that organization's internal Id. The slug-based handlers return only docs that
 * are published and have Public visibility, while the public-id handlers apply no such restriction
 * beyond optional filters. List handlers return summaries without Content, sorted by Order;
 * single-doc handlers return a detail DTO that includes Content, and every query uses
 * AsNoTracking.
 */
using Qualetro.Modules.Identity.Application.Queries.GetOrganizationDocById;
using Qualetro.Modules.Identity.Application.Queries.GetOrganizationDocBySlug;
using Qualetro.Modules.Identity.Application.Queries.GetOrganizationDocs;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Enums;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class GetOrganizationDocsQueryHandler : IQueryHandler<GetOrganizationDocsQuery, OrganizationDocListDto>
{
    private readonly IdentityDbContext _dbContext;

    public GetOrganizationDocsQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<OrganizationDocListDto> Handle(
        GetOrganizationDocsQuery request,
        CancellationToken cancellationToken)
    {
        // The organization is resolved first so a missing organization throws its own error
        // instead of producing an empty list, and because docs reference the internal Id rather
        // than the public id.
        Organization organization = await _dbContext.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException($"Organization {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        var query = _dbContext.OrganizationDocs.AsNoTracking()
            .Where(d => d.OrganizationId == organization.Id);

        // A null IsPublished adds no filter, so both published and unpublished docs are returned.
        if (request.IsPublished.HasValue)
            query = query.Where(d => d.IsPublished == request.IsPublished.Value);

        // Visibility is parsed case-insensitively, so "public" and "Public" both match. A null,
        // empty or unparseable value skips the filter silently rather than failing, which returns
        // docs of every visibility.
        if (!string.IsNullOrEmpty(request.Visibility) &&
            Enum.TryParse<DocVisibility>(request.Visibility, true, out var visibility))
            query = query.Where(d => d.Visibility == visibility);

        // Sorting is part of the database query, before materialization.
        query = query.OrderBy(d => d.Order);

        // ToListAsync materializes the entities first, so the DTO projection and the enum ToString
        // calls run in memory. List items carry no Content.
        var docs = (await query.ToListAsync(cancellationToken)).Select(d => new OrganizationDocDto(
            d.PublicId,
            d.Type.ToString(),
            d.Title,
            d.Slug,
            d.Order,
            d.IsPublished,
            d.Visibility.ToString(),
            d.CreatedAt,
            d.ModifiedAt)).ToList();

        // No paging is applied, so the count always equals the list length; for example, three
        // matching docs give Count 3.
        return new OrganizationDocListDto(docs, docs.Count);
    }
}

/// <summary>
/// Lists an organization's docs by its slug, returning only published docs with Public visibility,
/// ordered by Order.
/// </summary>
public class GetPublicOrganizationDocsQueryHandler : IQueryHandler<GetPublicOrganizationDocsQuery, OrganizationDocListDto>
{
    private readonly IdentityDbContext _dbContext;

    public GetPublicOrganizationDocsQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<OrganizationDocListDto> Handle(
        GetPublicOrganizationDocsQuery request,
        CancellationToken cancellationToken)
    {
        Organization organization = await _dbContext.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Slug == request.OrganizationSlug, cancellationToken)
            ?? throw new NotFoundException($"Organization '{request.OrganizationSlug}' not found.", "ORGANIZATION_NOT_FOUND");

        // Public docs — only published, Public visibility
        var docs = (await _dbContext.OrganizationDocs.AsNoTracking()
            .Where(d => d.OrganizationId == organization.Id &&
                        d.IsPublished &&
                        d.Visibility == DocVisibility.Public)
            .OrderBy(d => d.Order)
            .ToListAsync(cancellationToken)).Select(d => new OrganizationDocDto(
            d.PublicId,
            d.Type.ToString(),
            d.Title,
            d.Slug,
            d.Order,
            d.IsPublished,
            d.Visibility.ToString(),
            d.CreatedAt,
            d.ModifiedAt)).ToList();

        // Unpublished docs and docs with other visibilities are excluded by the query, so an
        // organization with only drafts yields an empty list with Count 0 rather than an error.
        return new OrganizationDocListDto(docs, docs.Count);
    }
}

public class GetOrganizationDocByIdQueryHandler : IQueryHandler<GetOrganizationDocByIdQuery, OrganizationDocDetailDto>
{
    private readonly IdentityDbContext _dbContext;

    public GetOrganizationDocByIdQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<OrganizationDocDetailDto> Handle(
        GetOrganizationDocByIdQuery request,
        CancellationToken cancellationToken)
    {
        Organization organization = await _dbContext.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException($"Organization {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        // Matching on both OrganizationId and PublicId means a doc id that belongs to another
        // organization throws DOC_NOT_FOUND instead of returning that doc.
        OrganizationDoc doc = await _dbContext.OrganizationDocs.AsNoTracking()
            .FirstOrDefaultAsync(d => d.OrganizationId == organization.Id && d.PublicId == request.DocPublicId, cancellationToken)
            ?? throw new NotFoundException($"Document {request.DocPublicId} not found.", "DOC_NOT_FOUND");

        // Unlike the slug lookup, this returns unpublished docs and docs of any visibility.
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

public class GetOrganizationDocBySlugQueryHandler : IQueryHandler<GetOrganizationDocBySlugQuery, OrganizationDocDetailDto>
{
    private readonly IdentityDbContext _dbContext;

    public GetOrganizationDocBySlugQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<OrganizationDocDetailDto> Handle(
        GetOrganizationDocBySlugQuery request,
        CancellationToken cancellationToken)
    {
        Organization organization = await _dbContext.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Slug == request.OrganizationSlug, cancellationToken)
            ?? throw new NotFoundException($"Organization '{request.OrganizationSlug}' not found.", "ORGANIZATION_NOT_FOUND");

        // Public docs only
        OrganizationDoc doc = await _dbContext.OrganizationDocs.AsNoTracking()
            .FirstOrDefaultAsync(d => d.OrganizationId == organization.Id &&
                                      d.Slug == request.DocSlug &&
                                      d.IsPublished &&
                                      d.Visibility == Qualetro.Shared.Enums.DocVisibility.Public, cancellationToken)
            ?? throw new NotFoundException($"Document '{request.DocSlug}' not found.", "DOC_NOT_FOUND");

        // The doc slug is matched only within the resolved organization, so equal doc slugs under
        // different organizations stay distinct. A doc that exists but is unpublished or not
        // Public throws the same DOC_NOT_FOUND as a missing slug, so callers cannot tell hidden
        // docs from absent ones.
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
