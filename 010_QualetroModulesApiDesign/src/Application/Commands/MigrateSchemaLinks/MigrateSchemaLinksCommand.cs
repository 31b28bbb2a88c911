using System;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.MigrateSchemaLinks;

/// <summary>
/// Comando: migra schemas inline duplicados para CodeItemPublicRef no SPEC.
/// Pode rodar em dry-run (DryRun = true) sem persistir mudanças.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record MigrateSchemaLinksCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    double MinimumSimilarity,
    bool DryRun,
    long InitiatorUserId) : ICommand<MigrationReportDto>, IProjectScoped;
