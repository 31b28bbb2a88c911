/*
 * Immutable command record whose result type is SetVersioningStrategyResultDto, carrying a
 * strategy choice and its settings for a whole spec rather than for one version.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.SetVersioningStrategy;

/// <summary>
/// ParameterName and UrlPattern are both nullable, so either can be left unset.
/// </summary>
[RequirePermission(Permissions.SpecsWrite)]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record SetVersioningStrategyCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    VersioningStrategyType StrategyType,
    string? ParameterName,
    string? UrlPattern,
    DefaultVersionBehavior DefaultBehavior,
    bool StrictMode,
    long UserId) : ICommand<SetVersioningStrategyResultDto>, IProjectScoped;
