// Stand-in for CameraControl.Devices (digiCamControl's camera library, not served on NuGet): the data classes
// of namespace CameraControl.Devices.Classes that TorvoTec.CameraHost (002) uses, with only the members it calls.
using System.Collections.ObjectModel;

namespace CameraControl.Devices.Classes;

/// <summary>The library's observable collection.</summary>
public class AsyncObservableCollection<T> : ObservableCollection<T>
{
}

/// <summary>One live-view frame: a JPEG in <see cref="ImageData"/> from <see cref="ImageDataPosition"/>.</summary>
public class LiveViewData
{
    public bool HaveFocusData { get; set; }
    public byte[]? ImageData { get; set; }
    public int ImageDataPosition { get; set; }
    public int ImageWidth { get; set; }
    public int ImageHeight { get; set; }
}

/// <summary>A camera took a photo: which camera, and the handle that fetches the file.</summary>
public class PhotoCapturedEventArgs : EventArgs
{
    public required ICameraDevice CameraDevice { get; init; }
    public required object Handle { get; init; }
    /// <summary>The file name that the camera gave the photo.</summary>
    public string? FileName { get; init; }
}

/// <summary>A line of the library's log.</summary>
public class LogEventArgs : EventArgs
{
    public object? Message { get; init; }
    public Exception? Exception { get; init; }
}
