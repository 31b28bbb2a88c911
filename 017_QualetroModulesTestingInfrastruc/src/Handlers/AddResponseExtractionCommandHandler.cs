/*
 * Adds a named response extraction to a test case found by public id, but only if its variable
 * name is unique among the test case's non-deleted extractions. It then saves the extraction and
 * returns it as a DTO. One query loads the test case and its live extractions, and that data
 * serves both the name check and the next-order calculation. The entity is then created, stamped
 * with the user, added and persisted.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.AddResponseExtraction;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class AddResponseExtractionCommandHandler : ICommandHandler<AddResponseExtractionCommand, ResponseExtractionDto>
{
    private readonly TestingDbContext _dbContext;

    public AddResponseExtractionCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<ResponseExtractionDto> Handle(AddResponseExtractionCommand request, CancellationToken cancellationToken)
    {
        var testCase = await _dbContext.TestCases
            .Include(tc => tc.ResponseExtractions.Where(e => !e.IsDeleted))
            .FirstOrDefaultAsync(tc => tc.PublicId == request.TestCasePublicId, cancellationToken);

        if (testCase is null)
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");

        // Names are compared ignoring case, so 'Token' conflicts with an existing 'token'; deleted
        // extractions are not loaded and so never block a name.
        if (testCase.ResponseExtractions.Any(e => string.Equals(e.VariableName, request.VariableName, StringComparison.OrdinalIgnoreCase)))
            throw new ConflictException($"A variable named '{request.VariableName}' already exists in this test case.", "DUPLICATE_VARIABLE_NAME");

        var maxOrder = testCase.ResponseExtractions.Any()
            ? testCase.ResponseExtractions.Max(e => e.Order)
            : -1;

        var extraction = ResponseExtraction.Create(testCase.Id,
            request.VariableName, request.Source, request.JsonPath, request.HeaderName, maxOrder + 1);
        extraction.SetCreated(request.UserId);

        _dbContext.ResponseExtractions.Add(extraction);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Source is returned as its string form with the first letter lowered by the camel-case
        // policy, so a name written JsonBody would come out as jsonBody.
        return new ResponseExtractionDto(
            extraction.PublicId,
            extraction.VariableName,
            JsonNamingPolicy.CamelCase.ConvertName(extraction.Source.ToString()),
            extraction.JsonPath,
            extraction.HeaderName,
            extraction.Order);
    }
}
