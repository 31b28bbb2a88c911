/*
 * Shapes schema data as records: a summary whose trailing optional fields may be omitted, a detail
 * that always carries JSON schema text, and a list wrapper.
 */
using System;
using System.Collections.Generic;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Omitted trailing arguments fall back to null, and Kind to SchemaKind.Object.
/// </summary>
public record SchemaDto(
    Guid Id,
    string Name,
    string? Description,
    string SchemaType,
    int PropertyCount,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null,
    string? JsonSchema = null,
    string? RefPath = null,
    SchemaKind Kind = SchemaKind.Object);

public record SchemaDetailDto(
    Guid Id,
    string Name,
    string? Description,
    string JsonSchema,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null);

/// <summary>
/// TotalCount is set independently of Items, so nothing keeps it equal to Items.Count.
/// </summary>
public record SchemaListDto(
    List<SchemaDto> Items,
    int TotalCount);
