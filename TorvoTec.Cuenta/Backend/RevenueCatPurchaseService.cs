/*
 * Builds a web purchase link from a fixed base address, an optional sandbox path segment, a token
 * and the user id. The package id and the optional email, currency and discount code go in the
 * query string. The token and sandbox flag are set once in the constructor and shared by every
 * call.
 */
#nullable enable
using System;

namespace TorvoTec.Cuenta.Backend;

/// <summary>
/// Service responsible for constructing RevenueCat web purchase URLs.
/// Production URL format: https://pay.rev.cat/{token}/{appUserId}?package_id=id
/// Sandbox URL format: https://pay.rev.cat/sandbox/{token}/{appUserId}?package_id=id
/// </summary>
internal sealed class RevenueCatPurchaseService
{
    private string _token;
    private bool _isSandbox;
    private const string BaseUrl = "https://pay.rev.cat";

    public RevenueCatPurchaseService(string token, bool isSandbox)
    {
        _token = token;
        _isSandbox = isSandbox;
    }

    public string GeneratePurchaseUrl(
        string packageId,
        string userId,
        string? email = null,
        string? currency = null,
        string? discountCode = null)
    {
        // A blank or whitespace-only package or user id throws ArgumentException before any URL is
        // built.
        if (string.IsNullOrWhiteSpace(packageId))
        {
            throw new ArgumentException("Package ID is required.", nameof(packageId));
        }

        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException("User ID is required.", nameof(userId));
        }

        // Percent-escaping keeps characters such as '/', '?' or '&' from changing the path or
        // query; user id "a/b" becomes "a%2Fb".
        string escapedUserId = Uri.EscapeDataString(userId);
        string escapedPackageId = Uri.EscapeDataString(packageId);
        
        // In sandbox mode "sandbox/" sits between the base address and the token.
        string sandboxSuffix = _isSandbox ? "sandbox/" : "";
        string url = $"{BaseUrl}/{sandboxSuffix}{_token}/{escapedUserId}?package_id={escapedPackageId}";

        // Optional parameters are appended only when non-blank, so null, empty and whitespace are
        // treated alike, and package_id always comes first.
        if (!string.IsNullOrWhiteSpace(email))
        {
            string escapedEmail = Uri.EscapeDataString(email);
            url += $"&email={escapedEmail}";
        }

        if (!string.IsNullOrWhiteSpace(currency))
        {
            string escapedCurrency = Uri.EscapeDataString(currency);
            url += $"&currency={escapedCurrency}";
        }

        if (!string.IsNullOrWhiteSpace(discountCode))
        {
            url += $"&discount_code={Uri.EscapeDataString(discountCode)}";
        }

        return url;
    }
}
