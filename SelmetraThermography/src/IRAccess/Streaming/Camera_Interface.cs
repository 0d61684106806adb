/*
 * Contracts for a connected thermal camera. Camera_Interface opens and closes a connection to a
 * discovered SsdpDevice, reports which StreamingDevice kind it is, and exposes camera info,
 * emissivity settings, remote control and rendering. PhantomCamera_Interface adds a list of
 * calibration ranges and a settable current range. StreamingCamera_Interface adds a GEVCamera
 * connection, three frame events and stream modes. Open and Close report success as a bool.
 */
using System;
using System.Collections.Generic;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    public enum CameraCommChannel
    {
        DISCONNECTED = 0,
        ETHERNET = 1,
    }

    /// <summary>
    /// 0 is NOT_CONNECTED, the default for a new field.
    /// </summary>
    public enum EngineState
    {
        NOT_CONNECTED = 0,
        ENGINE_CONNECTED_ETHERNET = 1,
        HIDE = 2,
    }

    public interface Camera_Interface
    {
        EngineState EngineState { get; set; }
        bool Open(SsdpDevice device);
        bool Close();
        SsdpDevice CurrentConnectedDevice { get; }
        StreamingDevice SelfIdentify();
        /// <summary>
        /// Both arguments default to null, so a caller can ask for info with no address and no line
        /// writer.
        /// </summary>
        CameraInfo_Interface GetCameraInfo(string cameraIpAddress = null, Action<string> writeLine = null);
        EmissivityBGTempTransmission EBT { get; }
        Camera_RemoteControl_Interface RemoteControlInterface { get; }
        IRImageRenderingInfo ImageRendering { get; }
    }

    public interface Camera_RemoteControl_Interface
    {
        double GetRangeFinderDistanceInMeters(bool forceNewReading);
        double Autofocus(int focusingMode = 0);
    }

    public interface PhantomCamera_Interface : Camera_Interface
    {
        EngineState EngineState { get; set; }
        bool Open(SsdpDevice device);
        bool Close();
        SsdpDevice CurrentConnectedDevice { get; }
        CameraInfo_Interface GetCameraInfo(string cameraIpAddress = null, Action<string> writeLine = null);
        List<Phantom_CalibrationRangeInfo_Interface> RangeInfo { get; }
        Phantom_CalibrationRangeInfo_Interface CurrentRangeInfo { get; set; }
        EmissivityBGTempTransmission EBT { get; }
        Camera_RemoteControl_Interface RemoteControlInterface { get; }
        IRImageRenderingInfo ImageRendering { get; }
    }

    public enum StreamMode
    {
        IrOnly = 0,
        Fusion = 1,
    }

    /// <summary>
    /// This interface carries both the inherited EngineState and a bool EngineIsConnected, plus a
    /// second Open that takes a GEVCamera. Its Close matches the base signature, so one method
    /// implements both.
    /// </summary>
    public interface StreamingCamera_Interface : Camera_Interface
    {
        bool EngineIsConnected { get; set; }
        bool Open(GEVCamera device);
        bool Close();
        GEVCamera CurrentConnectedGEVCamera { get; }
        event ImageReceivedEventHandler ImageReceived;
        event IRFrameReceivedEventHandler IRImageReceived;
        event VisibleFrameReceivedEventHandler VisibleImageReceived;
        StreamMode CurrentStreamMode { get; set; }
        StreamMode[] SupportedStreamModes { get; }
        CameraInfo_Interface GetCameraInfo(string cameraIpAddress = null, Action<string> writeLine = null);
        List<CalibrationRangeInfo_Interface> RangeInfo { get; }
        CalibrationRangeInfo_Interface CurrentRangeInfo { get; set; }
        EmissivityBGTempTransmission EBT { get; }
        IRImageRenderingInfo ImageRendering { get; }
    }

    public enum StreamingDevice
    {
        Phantom = 0,
        GigE = 1,
    }
}
