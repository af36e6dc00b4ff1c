/*
 * Turns purchase plans and prices into what the purchase screens show. Plans are kept only if
 * their package id looks paid. They are ordered with non-annual plans first. Prices are formatted
 * from minor units with a localized per-year or per-month label.
 */
using TorvoTec.Core.Idiomas;

namespace TorvoTec.Cuenta.Subscriptions;

/// <summary>Elección y rotulado de los planes que se ofrecen a comprar, aparte de las ventanas.</summary>
internal static class PurchasePlanPresentation
{
    public static string? FormatDisplayPrice(WindowsSubscriptionPlanPrice? price)
    {
        if (price is null) return null;
        // Amount is in minor units: 999 becomes 9.99m. EUR is then formatted with es-ES, and any
        // other currency with en-US.
        var amount = price.Amount / 100m;
        var culture = price.Currency.Equals("EUR", StringComparison.OrdinalIgnoreCase)
            ? System.Globalization.CultureInfo.GetCultureInfo("es-ES")
            : System.Globalization.CultureInfo.GetCultureInfo("en-US");
        var formatted = amount.ToString("C", culture);
        // "year" is checked before "month", so "yearly" gets the per-year text. An unknown
        // interval such as "week" gives "$9.99 / week".
        if (price.Interval.Contains("year", StringComparison.OrdinalIgnoreCase))
            return TextosDelNucleo.T("Cta_PrecioPorAnio", [formatted]);
        if (price.Interval.Contains("month", StringComparison.OrdinalIgnoreCase))
            return TextosDelNucleo.T("Cta_PrecioPorMes", [formatted]);
        return formatted + " / " + price.Interval;
    }

    public static bool IsPaidPurchasePlan(WindowsSubscriptionPurchasePlan plan) =>
        plan.PackageId.Contains("monthly", StringComparison.OrdinalIgnoreCase)
        || plan.PackageId.Contains("annual", StringComparison.OrdinalIgnoreCase)
        || plan.PackageId.Contains("year", StringComparison.OrdinalIgnoreCase)
        || plan.PackageId.Contains("rc_", StringComparison.OrdinalIgnoreCase);

    public static bool IsAnnualPlan(WindowsSubscriptionPurchasePlan plan) =>
        plan.PackageId.Contains("annual", StringComparison.OrdinalIgnoreCase)
        || plan.PackageId.Contains("year", StringComparison.OrdinalIgnoreCase)
        || plan.Prices.Any(price => price.Interval.Contains("year", StringComparison.OrdinalIgnoreCase));

    public static IEnumerable<WindowsSubscriptionPurchasePlan> OrderForDisplay(
        IEnumerable<WindowsSubscriptionPurchasePlan> plans) => plans
            .Where(IsPaidPurchasePlan)
            .OrderBy(IsAnnualPlan)
            .ThenBy(plan => plan.PackageId, StringComparer.OrdinalIgnoreCase);

    public static WindowsSubscriptionPlanPrice? DisplayPrice(
        WindowsSubscriptionPurchasePlan plan) =>
        plan.DisplayPrice
        ?? WindowsSubscriptionCurrencyPolicy.SelectDisplayPrice(plan, "USD");
}
