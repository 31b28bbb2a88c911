using System;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.AddResponseExtraction;

/// <summary>
/// Append a new response-extraction row to the specified test case. Returns the
/// freshly-created DTO.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, idProperty: "TestCasePublicId", TeamProjectRole.Editor)]
public record AddResponseExtractionCommand(
    long OrganizationId,
    Guid TestCasePublicId,
    string VariableName,
    ExtractionSource Source,
    string? JsonPath,
    string? HeaderName,
    long UserId) : ICommand<ResponseExtractionDto>;
