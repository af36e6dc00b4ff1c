// Stand-in for CameraControl.Devices, digiCamControl's camera library (not served on NuGet): the device
// manager and the library's log, with only the members that TorvoTec.CameraHost (002) calls. Plain: it has no
// drivers (no WIA, PTP, EDSDK or webcam access) and no camera is attached, so ConnectToCamera finds none.
using CameraControl.Devices.Classes;

namespace CameraControl.Devices;

public delegate void PhotoCapturedEventHandler(object sender, PhotoCapturedEventArgs eventArgs);

/// <summary>Finds the cameras through the library's drivers and keeps the ones connected.</summary>
public class CameraDeviceManager
{
    public CameraDeviceManager(string? dataFolder = null)
    {
    }

    /// <summary>Use the library's own drivers (EDSDK for Canon, PTP for Nikon...).</summary>
    public bool UseExperimentalDrivers { get; set; }

    /// <summary>Leave the native drivers out and use only Windows' WIA.</summary>
    public bool DisableNativeDrivers { get; set; }

    public AsyncObservableCollection<ICameraDevice> ConnectedDevices { get; } = new();

    public ICameraDevice? SelectedCameraDevice { get; set; }

#pragma warning disable CS0067 // raised by a camera, and none is attached to this stand-in
    /// <summary>A camera took a photo; <see cref="ICameraDevice.TransferFile"/> brings it to disk.</summary>
    public event PhotoCapturedEventHandler? PhotoCaptured;
#pragma warning restore CS0067

    /// <summary>Looks for cameras on every driver it has: this stand-in has none, so it finds none.</summary>
    public bool ConnectToCamera() => false;

    /// <summary>Closes every camera it holds.</summary>
    public void CloseAll()
    {
        foreach (var device in ConnectedDevices.ToList()) device.Close();
        ConnectedDevices.Clear();
        SelectedCameraDevice = null;
    }
}

public delegate void LogEventHandler(LogEventArgs e);

/// <summary>The library's log: its errors and debug lines, raised as events.</summary>
public static class Log
{
#pragma warning disable CS0067 // raised by the drivers, which this stand-in does not have
    public static event LogEventHandler? LogError;
    public static event LogEventHandler? LogDebug;
#pragma warning restore CS0067
}
