// Stand-in for Canon.Eos.Framework (the Canon EOS SDK wrapper that digiCamControl ships; not served on NuGet).
// Plain: only what TorvoTec.CameraHost (002) calls, shaped on its calls. No EDSDK is behind it and no
// camera is attached, so nothing creates an EosCamera here.
namespace Canon.Eos.Framework;

/// <summary>A Canon EOS camera opened through the EDSDK.</summary>
public class EosCamera
{
    /// <summary>The EDSDK reference of the camera (zero: none).</summary>
    public IntPtr Handle { get; }

    // Field-like on purpose: ConectorDeCamara reads their backing fields by name to raise them itself.
#pragma warning disable CS0067 // raised by the EDSDK, which this stand-in does not have
    /// <summary>The camera was switched off or unplugged.</summary>
    public event EventHandler? Shutdown;

    /// <summary>The camera is about to switch itself off.</summary>
    public event EventHandler? WillShutdown;
#pragma warning restore CS0067
}
