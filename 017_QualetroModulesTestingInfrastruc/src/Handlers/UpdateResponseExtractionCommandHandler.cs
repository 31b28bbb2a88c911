/*
 * Edits a response extraction that belongs to the caller's organization. It first makes sure no
 * other live extraction in the same test case already uses the requested variable name. The entity
 * is then updated, stamped with the modifying user and saved, and the stored values are mapped to
 * the returned DTO.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.UpdateResponseExtraction;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class UpdateResponseExtractionCommandHandler(
    TestingDbContext dbContext)
    : ICommandHandler<UpdateResponseExtractionCommand, ResponseExtractionDto>
{
    public async Task<ResponseExtractionDto> Handle(UpdateResponseExtractionCommand request, CancellationToken cancellationToken)
    {
        var extraction = await dbContext.ResponseExtractions
            .FirstOrDefaultAsync(e =>
                e.PublicId == request.ExtractionPublicId &&
                e.OrganizationId == request.OrganizationId, cancellationToken)
            ?? throw new NotFoundException("Response extraction not found.", "RESPONSE_EXTRACTION_NOT_FOUND");

        // Check name uniqueness among the test case's other extractions
        var nameExists = await dbContext.ResponseExtractions
            .AnyAsync(e => e.TestCaseId == extraction.TestCaseId && e.Id != extraction.Id &&
                           e.VariableName == request.VariableName && !e.IsDeleted, cancellationToken);
        
        // The extraction itself is excluded by Id, so saving it under its current name passes.
        // Soft-deleted extractions are ignored, so their variable names can be reused.
        if (nameExists)
        {
            throw new ConflictException(
                $"A variable named '{request.VariableName}' already exists in this test case.",
                "DUPLICATE_VARIABLE_NAME");
        }

        // Update the response extraction
        extraction.Update(request.VariableName, request.Source, request.JsonPath, request.HeaderName);
        extraction.SetModified(request.UserId);

        await dbContext.SaveChangesAsync(cancellationToken);

        // Source is an enum, returned by name in camel case; for example, a member named Header
        // would be returned as header.
        return new ResponseExtractionDto(
            extraction.PublicId,
            extraction.VariableName,
            JsonNamingPolicy.CamelCase.ConvertName(extraction.Source.ToString()),
            extraction.JsonPath,
            extraction.HeaderName,
            extraction.Order);
    }
}
