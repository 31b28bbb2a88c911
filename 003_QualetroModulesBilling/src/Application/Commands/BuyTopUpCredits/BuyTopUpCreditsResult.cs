/*
 * Result returned for a top-up credit purchase command, holding only a checkout URL.
 */
namespace Qualetro.Modules.Billing.Application.Commands.BuyTopUpCredits;

public record BuyTopUpCreditsResult(string CheckoutUrl);
