/*
 * Works out once per process whether the app runs as a development or production build, and which
 * backend address, token and version string it uses. The build counts as development when the
 * assembly is a Debug build or its version carries a prerelease suffix, and only development
 * builds honour environment variable overrides. One Resolve overload reads assembly attributes and
 * hands off to the other, which makes the decision from a version string and a variable reader
 * alone.
 */
using System.Diagnostics;
using System.Reflection;

namespace TorvoTec.Cuenta.Configuration;

internal sealed record AppEnvironment(
    AppEnvironmentKind Kind,
    bool IsDebugBuild,
    bool IsPrerelease,
    string Version,
    string BackendBaseUrl,
    string RevenueCatToken)
{
    public const string DevelopmentBackendUrl = "https://dev.backend.example/";
    public const string ProductionBackendUrl = "https://api.backend.example/";

    // Production and development have separate RevenueCatToken values so
    // correctness never depends on a future dashboard sandbox rule.
    internal const string SandboxRevenueCatToken = "REVENUECAT_SANDBOX_TOKEN";
    internal const string ProductionRevenueCatToken = "REVENUECAT_PRODUCTION_TOKEN";

    /// <summary>
    /// Falls back to the executing assembly when there is no entry assembly; environment variables
    /// are read only on first access and frozen after that.
    /// </summary>
    private static readonly Lazy<AppEnvironment> CurrentValue = new(() => Resolve(
        Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly(),
        Environment.GetEnvironmentVariable));

    public static AppEnvironment Current => CurrentValue.Value;

    public bool IsDevelopment => Kind == AppEnvironmentKind.Development;
    public bool RevenueCatSandbox => IsDevelopment;

    public static AppEnvironment Resolve(
        Assembly assembly,
        Func<string, string?> readVariable)
    {
        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? assembly.GetName().Version?.ToString() ?? "0.0.0";
        var isDebugBuild = string.Equals(
            assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration,
            "Debug",
            StringComparison.OrdinalIgnoreCase);
        return Resolve(informationalVersion, isDebugBuild, readVariable);
    }

    public static AppEnvironment Resolve(
        string informationalVersion,
        bool isDebugBuild,
        Func<string, string?> readVariable)
    {
        // Build metadata is dropped: 1.4.0-beta.2+abc gives 1.4.0-beta.2, which is prerelease and
        // so development, while 1.4.0+abc gives 1.4.0 and, outside Debug, production.
        var baseVersion = informationalVersion.Split('+', 2)[0];
        var isPrerelease = baseVersion.Contains('-', StringComparison.Ordinal);
        var kind = isDebugBuild || isPrerelease
            ? AppEnvironmentKind.Development
            : AppEnvironmentKind.Production;

        var backendUrl = kind == AppEnvironmentKind.Development
            ? DevelopmentBackendUrl
            : ProductionBackendUrl;
        var token = kind == AppEnvironmentKind.Development
            ? SandboxRevenueCatToken
            : ProductionRevenueCatToken;

        if (kind == AppEnvironmentKind.Development)
        {
            var configuredUrl = Override(
                readVariable,
                "TORVOTEC_BACKEND_BASE_URL",
                backendUrl);
            // An override is kept only if it is an absolute https address or plain http to a
            // loopback host; anything else silently keeps the default.
            if (Uri.TryCreate(configuredUrl, UriKind.Absolute, out var parsedUrl) &&
                (parsedUrl.Scheme == Uri.UriSchemeHttps ||
                 (parsedUrl.Scheme == Uri.UriSchemeHttp && parsedUrl.IsLoopback)))
            {
                backendUrl = configuredUrl;
            }

            // The token override is taken as read, trimmed, with no validation.
            token = Override(
                readVariable,
                "TORVOTEC_REVENUECAT_TOKEN",
                token);
        }

        // A trailing slash keeps the base path when relative paths are resolved against it.
        if (!backendUrl.EndsWith('/'))
        {
            backendUrl += "/";
        }

        return new AppEnvironment(
            kind,
            isDebugBuild,
            isPrerelease,
            baseVersion,
            backendUrl,
            token);
    }

    private static string Override(
        Func<string, string?> readVariable,
        string variable,
        string fallback)
    {
        var value = readVariable(variable);
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
