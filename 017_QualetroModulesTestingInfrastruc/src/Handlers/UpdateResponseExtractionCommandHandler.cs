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
                e.TestCasePublicId == request.TestCasePublicId, cancellationToken)
            ?? throw new NotFoundException("Response extraction not found.", "RESPONSE_EXTRACTION_NOT_FOUND");

        // Check name uniqueness in the target environment (excluding the current target variable)
        var nameExists = await dbContext.SuiteEnvironmentVariables
            .AnyAsync(v => v.EnvironmentId == extraction.TargetEnvironmentId && v.Id != extraction.TargetVariableId &&
                           v.Name == request.ExtractionName && !v.IsDeleted, cancellationToken);
        
        if (nameExists)
        {
            throw new ConflictException(
                $"Variable name '{request.ExtractionName}' already exists in this environment.",
                "EXTRACTION_VARIABLE_NAME_CONFLICT");
        }

        // Update the response extraction
        extraction.Update(request.Name, request.Source, request.FieldPath, request.StatusConditionType, request.StatusConditionValue, request.Format, request.DefaultValue, request.IsActive);
        extraction.SetModified(request.UserId);

        await dbContext.SaveChangesAsync(cancellationToken);

        return new ResponseExtractionDto(
            extraction.PublicId,
            extraction.Name,
            extraction.Source,
            extraction.FieldPath,
            extraction.StatusConditionType,
            extraction.StatusConditionValue,
            extraction.Format,
            extraction.DefaultValue,
            extraction.IsActive,
            extraction.CreatedAt,
            extraction.ModifiedAt,
            request.ExtractionName
        );
    }
}
