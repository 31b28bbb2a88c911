/*
 * Answers a test request that shows how one schema field would be matched and filled for a given
 * mock server, without writing anything. The server is loaded read-only and scoped to the caller's
 * organization. Its effective rules come from the rule provider, and the smart mock engine picks a
 * match using the server's faker settings. A match is reported with its source, rule details,
 * faker type and generated value. With no match, a value is produced from the schema type alone
 * and labelled "Fallback".
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

using Qualetro.Modules.MockServer.Application.Queries.TestSmartMockMatching;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Models;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class TestSmartMockMatchingQueryHandler : IQueryHandler<TestSmartMockMatchingQuery, TestSmartMockMatchingResultDto>
{
    private readonly MockServerDbContext _dbContext;
    private readonly ISmartMockRuleProvider _ruleProvider;
    private readonly ISmartMockEngine _smartMockEngine;
    private readonly IFakerService _fakerService;

    public TestSmartMockMatchingQueryHandler(
        MockServerDbContext dbContext,
        ISmartMockRuleProvider ruleProvider,
        ISmartMockEngine smartMockEngine,
        IFakerService fakerService)
    {
        _dbContext = dbContext;
        _ruleProvider = ruleProvider;
        _smartMockEngine = smartMockEngine;
        _fakerService = fakerService;
    }

    public async Task<TestSmartMockMatchingResultDto> Handle(TestSmartMockMatchingQuery request, CancellationToken cancellationToken)
    {
        // Matching on OrganizationId as well as PublicId makes a server owned by another
        // organization look exactly like a missing one.
        var mockServer = await _dbContext.MockServers
            .AsNoTracking()
            .FirstOrDefaultAsync(m => m.PublicId == request.MockServerPublicId && m.OrganizationId == request.OrganizationId, cancellationToken);

        if (mockServer is null)
        {
            throw new NotFoundException("Mock server not found.", "MOCK_SERVER_NOT_FOUND");
        }

        // Load effective rules using the same provider as the mock pipeline
        var rules = await _ruleProvider.GetRulesForMockServerAsync(
            mockServer.Id, request.OrganizationId, mockServer.BuiltInMatchingEnabled, cancellationToken);

        // The server's locale, time format and time zone are handed to the engine along with the
        // rules, so the generated value depends on these per-server settings.
        var settings = new FakerSettings(mockServer.FakerLocale, mockServer.DefaultTimeFormat, mockServer.DefaultTimeZone);

        // Reuse the exact same SmartMockEngine.FindMatch method
        var matchResult = _smartMockEngine.FindMatch(
            request.FieldName, request.SchemaType, request.SchemaFormat, rules, settings);

        // A match can come without a rule, which is why ConditionDetails and Category are read
        // with ?. and come back null in that case.
        if (matchResult is not null)
        {
            return new TestSmartMockMatchingResultDto(
                FieldName: request.FieldName,
                MatchSource: matchResult.MatchSource.ToString(),
                ConditionDetails: matchResult.MatchedRule?.ConditionDetails,
                FakerType: matchResult.FakerType,
                Category: matchResult.MatchedRule?.Category.ToString(),
                GeneratedValue: matchResult.GeneratedValue);
        }

        // Fallback — no rule matched
        var fallbackValue = GenerateFallback(request.SchemaType);
        return new TestSmartMockMatchingResultDto(
            FieldName: request.FieldName,
            MatchSource: "Fallback",
            ConditionDetails: null,
            FakerType: null,
            Category: null,
            GeneratedValue: fallbackValue);
    }

    /// <summary>
    /// Lower-cases the schema type and maps it to a faker key. For example, "Integer" becomes
    /// "integer" and "number" asks for "decimal". A null type, or any other type such as "array",
    /// gets a "word", just like "string".
    /// </summary>
    private string GenerateFallback(string? schemaType)
    {
        return schemaType?.ToLowerInvariant() switch
        {
            "string" => _fakerService.Generate("word"),
            "integer" => _fakerService.Generate("integer"),
            "number" => _fakerService.Generate("decimal"),
            "boolean" => _fakerService.Generate("boolean"),
            _ => _fakerService.Generate("word"),
        };
    }
}
