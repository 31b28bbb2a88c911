/*
 * Looks up one mock rule by public id within the requesting organization and passes its source
 * endpoint and spec version ids to the drift evaluator, returning the evaluator's result
 * unchanged.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Queries.CheckMockRuleDrift;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class CheckMockRuleDriftQueryHandler
    : IQueryHandler<CheckMockRuleDriftQuery, MockRuleDriftResultDto>
{
    private readonly MockServerDbContext _dbContext;
    private readonly MockRuleDriftEvaluator _driftEvaluator;

    public CheckMockRuleDriftQueryHandler(
        MockServerDbContext dbContext,
        MockRuleDriftEvaluator driftEvaluator)
    {
        _dbContext = dbContext;
        _driftEvaluator = driftEvaluator;
    }

    public async Task<MockRuleDriftResultDto> Handle(
        CheckMockRuleDriftQuery request,
        CancellationToken cancellationToken)
    {
        // Read-only lookup without tracking; the organization check through the owning mock server
        // and the IsDeleted filter make rules of other organizations and soft-deleted rules report
        // as not found.
        var rule = await _dbContext.MockRules
            .AsNoTracking()
            .FirstOrDefaultAsync(
                r => r.PublicId == request.MockRulePublicId
                     && r.MockServer.OrganizationId == request.OrganizationId
                     && !r.IsDeleted,
                cancellationToken);

        if (rule is null)
            throw new NotFoundException("Mock rule not found.", "MOCK_RULE_NOT_FOUND");

        return await _driftEvaluator.EvaluateAsync(rule.SourceEndpointId, rule.SourceSpecVersionId, cancellationToken);
    }
}
