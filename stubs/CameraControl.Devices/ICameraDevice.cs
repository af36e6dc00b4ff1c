// Stand-in for CameraControl.Devices, digiCamControl's camera library (not served on NuGet): the camera
// interface and its settings, with only the members that TorvoTec.CameraHost (002) calls, shaped on its calls
// (not on the published library: here every setting is a PropertyValue<long> and PortName/Properties are on the
// interface). Plain: no camera is attached (see CameraDeviceManager).
using CameraControl.Devices.Classes;

namespace CameraControl.Devices;

/// <summary>A camera seen by the library.</summary>
public interface ICameraDevice
{
    string DeviceName { get; }
    string Manufacturer { get; }
    string SerialNumber { get; }
    /// <summary>The device path of its port (USB paths carry <c>vid_xxxx</c>).</summary>
    string PortName { get; }
    bool IsConnected { get; }
    bool IsBusy { get; set; }
    bool HaveLiveView { get; }
    /// <summary>Battery charge in percent.</summary>
    int Battery { get; }
    /// <summary>Capture into the camera's memory instead of its card.</summary>
    bool CaptureInSdRam { get; set; }

    PropertyValue<long> Mode { get; }
    PropertyValue<long> ShutterSpeed { get; }
    PropertyValue<long> FNumber { get; }
    PropertyValue<long> IsoNumber { get; }
    PropertyValue<long> WhiteBalance { get; }
    PropertyValue<long> ExposureCompensation { get; }
    PropertyValue<long> CompressionSetting { get; }
    PropertyValue<long> ExposureMeteringMode { get; }
    PropertyValue<long> FocusMode { get; }
    AsyncObservableCollection<PropertyValue<long>> Properties { get; }
    AsyncObservableCollection<PropertyValue<long>> AdvancedProperties { get; }

    void StartLiveView();
    void StopLiveView();
    LiveViewData GetLiveViewImage();
    void CapturePhoto();
    void CapturePhotoNoAf();
    /// <summary>Copies the photo that <see cref="CameraDeviceManager.PhotoCaptured"/> announced into a file.</summary>
    void TransferFile(object handle, string path);
    void Close();
}

/// <summary>A camera setting: its current value and the values it accepts, as text.</summary>
public class PropertyValue<T>
{
    public string Name { get; set; } = "";

    /// <summary>The current value; setting it asks the camera for that value.</summary>
    public string Value { get; set; } = "";

    public AsyncObservableCollection<string> Values { get; } = new();

    /// <summary>Whether the camera lets the setting change now.</summary>
    public bool IsEnabled { get; set; }
}
