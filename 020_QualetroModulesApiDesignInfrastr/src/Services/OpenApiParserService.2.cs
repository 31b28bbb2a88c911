/*
 * Result records for parsed tag definitions and for a schema match scored by similarity, with a
 * reason.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public record ParsedTagDefinition(string Name, string? Description);

public record SchemaMatchResult(Schema MatchedSchema, double SimilarityScore, string MatchReason);
