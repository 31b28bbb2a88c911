using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.UpdateOrganizationDoc;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Handles updating an organization document's title, content and visibility. The slug, order and
/// published state are kept.
/// </summary>
public class UpdateOrganizationDocCommandHandler : ICommandHandler<UpdateOrganizationDocCommand, OrganizationDocDetailDto>
{
    private readonly IdentityDbContext _dbContext;

    public UpdateOrganizationDocCommandHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<OrganizationDocDetailDto> Handle(UpdateOrganizationDocCommand request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Title))
            throw new ValidationException("Document title is required.", "DOC_TITLE_REQUIRED");

        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException($"Organization {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        // Scoped to the organization, so a document of another organization reports not found.
        var doc = await _dbContext.OrganizationDocs
            .FirstOrDefaultAsync(d => d.OrganizationId == organization.Id
                                   && d.PublicId == request.DocPublicId, cancellationToken)
            ?? throw new NotFoundException($"Document {request.DocPublicId} not found.", "DOC_NOT_FOUND");

        // An empty value keeps the current visibility; any other text must match a DocVisibility
        // name, ignoring case, as on create.
        var visibility = doc.Visibility;
        if (!string.IsNullOrEmpty(request.Visibility)
            && !Enum.TryParse(request.Visibility, true, out visibility))
        {
            throw new ValidationException(
                $"Invalid visibility: {request.Visibility}", "INVALID_VISIBILITY");
        }

        doc.Update(request.Title, request.Content ?? string.Empty, visibility);
        doc.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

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
