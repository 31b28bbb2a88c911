/*
 * Creates a custom smart mock matching rule scoped to one mock server. The server is found by
 * public id within the caller's organization. The handler validates the faker type and, for regex
 * conditions, the pattern syntax. It rejects a rule that repeats a non-deleted custom rule on the
 * same server with the same condition type, details and data type. It then saves the rule as not
 * built-in and enabled, and returns its DTO.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.CreateSmartMockMatchingRule;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.AspNetCore.Http;
using ValidationException = Qualetro.Shared.Exceptions.ValidationException;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Handler for CreateSmartMockMatchingRuleCommand.
/// Creates a mock-server-specific custom smart mock matching rule.
/// </summary>
public class CreateSmartMockMatchingRuleCommandHandler
    : ICommandHandler<CreateSmartMockMatchingRuleCommand, SmartMockMatchingRuleDto>
{
    private readonly MockServerDbContext _dbContext;
    /// <summary>
    /// The faker service is used only to check that the requested FakerType is known.
    /// </summary>
    private readonly IFakerService _fakerService;

    public CreateSmartMockMatchingRuleCommandHandler(
        MockServerDbContext dbContext,
        IFakerService fakerService)
    {
        _dbContext = dbContext;
        _fakerService = fakerService;
    }

    public async Task<SmartMockMatchingRuleDto> Handle(
        CreateSmartMockMatchingRuleCommand request,
        CancellationToken cancellationToken)
    {
        // Resolve mock server by public ID
        var mockServer = await _dbContext.MockServers
            .FirstOrDefaultAsync(m => m.PublicId == request.MockServerPublicId
                && m.OrganizationId == request.OrganizationId, cancellationToken);

        // A server of another organization gives the same not-found error as a missing one.
        if (mockServer == null)
        {
            throw new NotFoundException("Mock server not found.", "MOCK_SERVER_NOT_FOUND");
        }

        // Validate faker type is known
        if (!_fakerService.IsKnownType(request.FakerType))
        {
            throw ValidationException.ForProperty(nameof(request.FakerType),
                $"Unknown faker type '{request.FakerType}'. Use a valid faker type (e.g., 'email', 'firstName', 'uuid').");
        }

        // Validate regex pattern for Regex matching type
        if (request.ConditionType == MatchingConditionType.Regex)
        {
            try
            {
                // The Regex is built only to check the syntax and is then discarded. A null
                // pattern is also caught, because ArgumentNullException derives from
                // ArgumentException. The one-second timeout limits matching, not construction.
                _ = new Regex(request.ConditionDetails, RegexOptions.None, TimeSpan.FromSeconds(1));
            }
            catch (ArgumentException ex)
            {
                throw ValidationException.ForProperty(nameof(request.ConditionDetails),
                    $"Invalid regex pattern: {ex.Message}");
            }
        }

        // Check for duplicate custom rule
        var isDuplicate = await _dbContext.SmartMockMatchingRules.AnyAsync(r =>
            r.MockServerId == mockServer.Id &&
            !r.IsBuiltIn &&
            !r.IsDeleted &&
            r.ConditionType == request.ConditionType &&
            r.ConditionDetails == request.ConditionDetails &&
            r.DataType == request.DataType, cancellationToken);

        if (isDuplicate)
        {
            throw new ConflictException(
                "A custom matching rule with the same condition already exists.",
                "MATCHING_RULE_DUPLICATE");
        }

        // isBuiltIn is fixed to false here. This keeps the rule inside the custom set that the
        // duplicate check above searches.
        var entity = SmartMockMatchingRuleEntity.Create(
            mockServerId: mockServer.Id,
            dataType: request.DataType,
            conditionType: request.ConditionType,
            conditionDetails: request.ConditionDetails,
            caseSensitive: request.CaseSensitive,
            fakerType: request.FakerType,
            category: request.Category,
            remark: request.Remark,
            isBuiltIn: false,
            isEnabled: true,
            sortOrder: request.SortOrder);

        entity.SetCreated(request.CreatorUserId);
        _dbContext.SmartMockMatchingRules.Add(entity);
        // All validation runs before this save, so a rejected request writes nothing.
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new SmartMockMatchingRuleDto(
            Id: entity.PublicId,
            DataType: entity.DataType,
            ConditionType: entity.ConditionType,
            ConditionDetails: entity.ConditionDetails,
            CaseSensitive: entity.CaseSensitive,
            FakerType: entity.FakerType,
            Category: entity.Category,
            Remark: entity.Remark,
            IsBuiltIn: entity.IsBuiltIn,
            IsEnabled: entity.IsEnabled,
            SortOrder: entity.SortOrder,
            CreatedAt: entity.CreatedAt,
            ModifiedAt: entity.ModifiedAt);
    }
}
