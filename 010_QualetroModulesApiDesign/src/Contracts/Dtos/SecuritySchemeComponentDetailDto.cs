/*
 * Immutable record holding one security scheme component's fields and timestamps; RowVersion is
 * null when the caller leaves it out.
 */
using System;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record SecuritySchemeComponentDetailDto(Guid Id, string Name, string Type, string Scheme, string? Description, string? BearerFormat, string? ApiKeyName, string? ApiKeyLocation, string? OpenIdConnectUrl, string? FlowsJson, DateTime CreatedAt, DateTime? ModifiedAt, string? RowVersion = null);
