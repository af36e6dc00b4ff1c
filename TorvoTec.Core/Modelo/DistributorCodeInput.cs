namespace TorvoTec.Core.Modelo;

/// <summary>Live verdict for the package distributor-code field.</summary>
public enum DistributorCodeInput
{
    /// <summary>Blank.</summary>
    Empty,
    /// <summary>Activates a package.</summary>
    Valid,
    /// <summary>Shows an error.</summary>
    Invalid
}
