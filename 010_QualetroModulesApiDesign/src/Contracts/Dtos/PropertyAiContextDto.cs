using System;
using System.Collections.Generic;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Per-property context envelope passed into <c>IPropertyAiService</c>. Carries the
/// property's name + type + current description and decorations, plus surrounding
/// context (sibling property names, the owning schema's name, the spec's name) so the
/// model can produce contextually appropriate suggestions.
/// </summary>
public record PropertyAiContextDto(
    long SchemaId,
    Guid SchemaPublicId,
    string SchemaName,
    string PropertyName,
    string PropertyType,
    bool Required,
    string? Description,
    string? Format,
    string? Example,
    IReadOnlyList<string> EnumValues,
    IReadOnlyList<string> SiblingPropertyNames,
    string? SpecName);
