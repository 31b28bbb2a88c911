/*
 * Rebuilds a mock rule's response body from the schema of the API endpoint the rule was generated
 * from. It either previews the result or applies it. The rule is found by public id within the
 * caller's organisation and must not be deleted. Rules without a SourceEndpointId are rejected
 * with NO_SOURCE_ENDPOINT. The body comes from IMockResponseBodyGenerator using the rule's mock
 * server settings. Both old and new bodies are returned in either mode.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.RegenerateMockRule;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class RegenerateMockRuleCommandHandler : ICommandHandler<RegenerateMockRuleCommand, RegenerateMockRuleResultDto>
{
    private readonly MockServerDbContext _mockServerDbContext;
    private readonly IMockResponseBodyGenerator _bodyGenerator;

    public RegenerateMockRuleCommandHandler(
        MockServerDbContext mockServerDbContext,
        IMockResponseBodyGenerator bodyGenerator)
    {
        _mockServerDbContext = mockServerDbContext;
        _bodyGenerator = bodyGenerator;
    }

    public async Task<RegenerateMockRuleResultDto> Handle(RegenerateMockRuleCommand request, CancellationToken cancellationToken)
    {
        // MockServer is eagerly loaded because the generator receives the server entity and uses
        // its settings.
        var mockRule = await _mockServerDbContext.MockRules
            .Include(r => r.MockServer)
            .FirstOrDefaultAsync(r => r.PublicId == request.RulePublicId && r.MockServer.OrganizationId == request.OrganizationId && !r.IsDeleted, cancellationToken);

        if (mockRule == null)
        {
            throw new NotFoundException("Mock rule not found.", "MOCK_RULE_NOT_FOUND");
        }

        if (!mockRule.SourceEndpointId.HasValue)
        {
            throw new ValidationException(
                "This rule was not auto-generated from an API specification and cannot be regenerated.",
                "NO_SOURCE_ENDPOINT");
        }

        // Regenerate from the current spec schema using the rule's mock server settings.
        var newBody = await _bodyGenerator.GenerateForEndpointAsync(
            mockRule.SourceEndpointId.Value,
            mockRule.MockServer,
            cancellationToken);

        // The old body is captured before UpdateResponse can overwrite it, so the result can show
        // both bodies.
        var oldBody = mockRule.ResponseBody;

        if (!request.PreviewOnly)
        {
            // Rewrite the body and clear the customize flag.
            mockRule.UpdateResponse(mockRule.ResponseStatusCode, mockRule.ResponseContentType, mockRule.ResponseHeaders, newBody);

            // The body now encodes smart-mock tokens; re-enable dynamic responses so it actually serves.
            if (newBody != null)
            {
                // Conditional responses and error simulation settings are passed through as they
                // are. When the generator returns null, the dynamic setting is left untouched.
                mockRule.UpdateDynamicSettings(true, mockRule.ConditionalResponsesJson, mockRule.ErrorSimulation, mockRule.ErrorSimulationProbability);
            }

            mockRule.ClearResponseBodyCustomized();
            mockRule.SetModified(request.ModifierUserId);
            await _mockServerDbContext.SaveChangesAsync(cancellationToken);
        }

        // In preview mode nothing is modified or saved, and Applied is false.
        return new RegenerateMockRuleResultDto(oldBody, newBody, Applied: !request.PreviewOnly);
    }
}
