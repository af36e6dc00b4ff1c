// Stand-in for CameraControl.Devices (digiCamControl's camera library, not served on NuGet): the camera classes
// that TorvoTec.CameraHost (002) tells apart by type. Plain: abstract, since no driver and no camera is behind them.
using CameraControl.Devices.Classes;
using Canon.Eos.Framework;

namespace CameraControl.Devices
{
    /// <summary>What every camera class of the library answers.</summary>
    public abstract class BaseCameraDevice : ICameraDevice
    {
        public abstract string DeviceName { get; }
        public abstract string Manufacturer { get; }
        public abstract string SerialNumber { get; }
        public abstract string PortName { get; }
        public abstract bool IsConnected { get; }
        public abstract bool IsBusy { get; set; }
        public abstract bool HaveLiveView { get; }
        public abstract int Battery { get; }
        public abstract bool CaptureInSdRam { get; set; }
        public abstract PropertyValue<long> Mode { get; }
        public abstract PropertyValue<long> ShutterSpeed { get; }
        public abstract PropertyValue<long> FNumber { get; }
        public abstract PropertyValue<long> IsoNumber { get; }
        public abstract PropertyValue<long> WhiteBalance { get; }
        public abstract PropertyValue<long> ExposureCompensation { get; }
        public abstract PropertyValue<long> CompressionSetting { get; }
        public abstract PropertyValue<long> ExposureMeteringMode { get; }
        public abstract PropertyValue<long> FocusMode { get; }
        public abstract AsyncObservableCollection<PropertyValue<long>> Properties { get; }
        public abstract AsyncObservableCollection<PropertyValue<long>> AdvancedProperties { get; }
        public abstract void StartLiveView();
        public abstract void StopLiveView();
        public abstract LiveViewData GetLiveViewImage();
        public abstract void CapturePhoto();
        public abstract void CapturePhotoNoAf();
        public abstract void TransferFile(object handle, string path);
        public abstract void Close();
    }
}

namespace CameraControl.Devices.Canon
{
    /// <summary>A Canon driven through the EDSDK.</summary>
    public abstract class CanonSDKBase : BaseCameraDevice
    {
        public abstract EosCamera Camera { get; }
    }
}

namespace CameraControl.Devices.Others
{
    /// <summary>A webcam.</summary>
    public abstract class WebCameraDevice : BaseCameraDevice
    {
    }
}
