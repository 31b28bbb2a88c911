/*
 * Immutable records for project search results: each endpoint hit carries its path, HTTP method
 * and owning spec name.
 */
using System;
using System.Collections.Generic;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record EndpointSearchHitDto(Guid Id, string Path, HttpMethodType Method, string Summary, string SpecName);
/// <summary>
/// Spec hits and endpoint hits are kept in separate lists.
/// </summary>
public record ProjectSearchResultDto(IReadOnlyList<SpecSearchHitDto> Specs, IReadOnlyList<EndpointSearchHitDto> Endpoints);
