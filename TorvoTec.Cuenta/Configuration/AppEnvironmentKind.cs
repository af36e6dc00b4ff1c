namespace TorvoTec.Cuenta.Configuration;

/// <summary>The running build's environment.</summary>
internal enum AppEnvironmentKind
{
    /// <summary>
    /// Development is the first member, so it is the default value of an unset field.
    /// </summary>
    Development,

    Production
}
