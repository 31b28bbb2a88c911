/*
 * Carries the same fields as SecuritySchemeComponentDetailDto, and two instances with equal field
 * values compare equal.
 */
using System;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record SecuritySchemeComponentDto(Guid Id, string Name, string Type, string Scheme, string? Description, string? BearerFormat, string? ApiKeyName, string? ApiKeyLocation, string? OpenIdConnectUrl, string? FlowsJson, DateTime CreatedAt, DateTime? ModifiedAt, string? RowVersion = null);
