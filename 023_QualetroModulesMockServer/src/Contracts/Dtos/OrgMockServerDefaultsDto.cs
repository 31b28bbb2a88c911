/*
 * Carries an organization's mock-server defaults and their created and modified times; RowVersion
 * is a string that defaults to null.
 */
namespace Qualetro.Modules.MockServer.Contracts.Dtos;
using System;

public record OrgMockServerDefaultsDto(
    Guid Id,
    string FakerLocale,
    string DefaultTimeFormat,
    string DefaultTimeZone,
    string DefaultMockType,
    bool BuiltInMatchingEnabled,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null
);
