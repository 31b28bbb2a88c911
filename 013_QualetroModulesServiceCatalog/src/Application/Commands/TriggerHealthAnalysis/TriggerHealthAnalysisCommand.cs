/*
 * Command record holding the organization and requesting user ids, answered with a
 * HealthAnalysisDto.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Commands.TriggerHealthAnalysis;

/// <summary>
/// It declares no project role attribute, so only catalog write permission gates it.
/// </summary>
[RequirePermission("catalog:write")]
public record TriggerHealthAnalysisCommand(
    long OrganizationId,
    long UserId) : ICommand<HealthAnalysisDto>;
