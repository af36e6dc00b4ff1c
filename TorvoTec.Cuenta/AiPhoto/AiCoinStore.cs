using System.Globalization;

namespace TorvoTec.Cuenta.AiPhoto;

/// <summary>Un importe de un pack en una divisa concreta, en unidades pequeñas
/// (34900 EUR = 349,00 €).</summary>
public sealed record AiPackPrice(string Currency, long Amount);

/// <summary>Un pack de monedas tal como lo publica el backend.</summary>
public sealed record AiCoinPack(
    int Coins,
    string ProductId,
    string Name,
    string PaymentLink,
    IReadOnlyList<AiPackPrice> Prices);

public static class AiCoinStore
{
    private const string PreferredFallback = "usd";
    private const string SecondFallback = "eur";

    /// <summary>Las divisas sin unidad pequeña: ahí el importe va en la unidad entera
    /// (10000 JPY = 10.000 yenes).</summary>
    private static readonly HashSet<string> ZeroDecimalCurrencies = new(StringComparer.OrdinalIgnoreCase)
    {
        "JPY", "KRW", "VND", "CLP", "PYG", "UGX"
    };

    /// <summary>Precio a mostrar: el de la divisa de la región si el pack la publica; si no,
    /// USD y después EUR; si aun así no encaja, el primero de la lista. Sin precios, null.</summary>
    public static AiPackPrice? PickPrice(IReadOnlyList<AiPackPrice> prices, string? regionCurrency)
    {
        // Return here so that prices[0] below never runs on an empty list.
        if (prices.Count == 0) return null;

        return Find(regionCurrency)
               ?? Find(PreferredFallback)
               ?? Find(SecondFallback)
               ?? prices[0];

        // A blank code skips to the next fallback. The code is trimmed and matched
        // case-insensitively, so the lowercase fallbacks also match "USD".
        AiPackPrice? Find(string? currency)
            => string.IsNullOrWhiteSpace(currency)
                ? null
                : prices.FirstOrDefault(p => string.Equals(p.Currency, currency.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>El importe en unidad entera de la divisa (938 = 9,38 €; 10000 JPY = 10.000 yenes).</summary>
    public static decimal MajorUnits(AiPackPrice price)
        => ZeroDecimalCurrencies.Contains(price.Currency) ? price.Amount : price.Amount / 100m;

    /// <summary>«9,38 EUR» — importe con la cultura indicada y el código de divisa, sin
    /// símbolo.</summary>
    public static string Display(AiPackPrice price, CultureInfo culture)
    {
        // Amounts without a minor unit show no decimals. With en-US, 10000 JPY gives "10,000 JPY"
        // and 938 EUR gives "9.38 EUR".
        var decimals = ZeroDecimalCurrencies.Contains(price.Currency) ? "N0" : "N2";
        return MajorUnits(price).ToString(decimals, culture) + " " + price.Currency.ToUpperInvariant();
    }

    /// <summary>El enlace de pago (solo https) con el identificador de la cuenta como
    /// client_reference_id y, si es un email válido, el email prerrellenado.</summary>
    public static Uri? PaymentUri(string? link, string? accountId, string? email)
    {
        // Return null when the account id is blank, the link is not absolute, or the link is not
        // https.
        if (string.IsNullOrWhiteSpace(accountId)
            || !Uri.TryCreate(link, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
            return null;

        var builder = new UriBuilder(uri);
        // UriBuilder.Query keeps its leading '?'. Stripping it and adding '&' keeps existing
        // parameters, so "?a=1" becomes "a=1&client_reference_id=…".
        var query = string.IsNullOrEmpty(builder.Query) ? string.Empty : builder.Query.TrimStart('?') + "&";
        query += "client_reference_id=" + Uri.EscapeDataString(accountId.Trim());
        // The only email check is for an '@'.
        if (!string.IsNullOrWhiteSpace(email) && email.Contains('@', StringComparison.Ordinal))
            query += "&prefilled_email=" + Uri.EscapeDataString(email.Trim());
        builder.Query = query;
        return builder.Uri;
    }
}
