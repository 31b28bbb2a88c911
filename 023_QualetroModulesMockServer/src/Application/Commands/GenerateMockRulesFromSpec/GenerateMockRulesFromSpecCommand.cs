/*
 * Requests generating mock rules from an API spec version and returns a
 * GenerateMockRulesResultDto.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.GenerateMockRulesFromSpec;

[RequirePermission("mock-server:manage")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record GenerateMockRulesFromSpecCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId,
    bool SkipExisting,
    long CreatorUserId
) : ICommand<GenerateMockRulesResultDto>, IProjectScoped;
