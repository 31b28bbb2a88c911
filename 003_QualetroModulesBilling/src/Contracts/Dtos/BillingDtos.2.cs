/*
 * Immutable records carry billing data out of the module: a per-user credit summary, and an
 * invoice that nests an optional customer address, an optional tax ID and a list of tax breakdown
 * lines.
 */
using System;
using System.Collections.Generic;

namespace Qualetro.Modules.Billing.Contracts.Dtos;

public record TopUserDto(
    Guid? UserId,
    int TotalCredits,
    int TransactionCount
);

/// <summary>
/// Tax alone among the amounts is nullable, while TaxBreakdown is a non-null read-only list.
/// </summary>
public record InvoiceDto(
    string Id,
    long AmountDue,
    long AmountPaid,
    string Status,
    string Currency,
    DateTime Created,
    string? InvoicePdfUrl,
    string? HostedInvoiceUrl,
    long Subtotal,
    long Total,
    long? Tax,
    string? CustomerName,
    InvoiceAddressDto? CustomerAddress,
    InvoiceTaxIdDto? CustomerTaxId,
    IReadOnlyList<InvoiceTaxBreakdownDto> TaxBreakdown
);

public record InvoiceAddressDto(
    string? Line1,
    string? Line2,
    string? City,
    string? State,
    string? PostalCode,
    string? Country
);

public record InvoiceTaxIdDto(string Type, string Value);

/// <summary>
/// Percentage is decimal, unlike the whole-number Amount.
/// </summary>
public record InvoiceTaxBreakdownDto(
    string DisplayName,
    string? Jurisdiction,
    long Amount,
    decimal Percentage,
    bool Inclusive
);
