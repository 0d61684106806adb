/*
 * Defines how GigE Vision cameras are discovered and how listeners for their control and stream
 * channels are opened, found and closed. Discovery is started and stopped by separate calls, and
 * AvailableDevices returns the discovered cameras. Each channel kind has create, get and close
 * overloads, plus a concurrent dictionary keyed by string that holds its listeners.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Selmetra.Thermography.GigE;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    public interface IGigEVisionCommunicator
    {
        bool StartDiscovery();

        bool StopDiscovery();

        Collection<GEVCamera> AvailableDevices();

        /// <summary>
        /// A control channel can be created from a discovered camera or from a host and camera
        /// address pair.
        /// </summary>
        GigEVision_ControlChannelListener CreateControlChannel(GEVCamera device);

        GigEVision_ControlChannelListener CreateControlChannel(String hostAddr, String cameraAddr);

        GigEVision_ControlChannelListener GetControlChannel(GEVCamera device);

        GigEVision_ControlChannelListener GetControlChannel(String hostAddr);

        /// <summary>
        /// Close returns a Boolean and takes either a host address string or the listener itself.
        /// </summary>
        Boolean CloseControlChannel(String hostAddr);

        Boolean CloseControlChannel(GigEVision_ControlChannelListener controlChannelListener);

        ConcurrentDictionary<String, GigEVision_ControlChannelListener> GenICam_ControlChannel_ListenerList { get; }

        GigEVision_StreamChannelListener CreateStreamChannel(GEVCamera device);

        /// <summary>
        /// A stream channel can also be created from an existing control channel listener.
        /// </summary>
        GigEVision_StreamChannelListener CreateStreamChannel(GigEVision_ControlChannelListener controlChannelListener);

        GigEVision_StreamChannelListener CreateStreamChannel(String hostAddr, String cameraAddr);

        GigEVision_StreamChannelListener GetStreamChannel(GEVCamera device);

        GigEVision_StreamChannelListener GetStreamChannel(String hostAddr);

        Boolean CloseStreamChannel(String hostAddr);

        Boolean CloseStreamChannel(GigEVision_StreamChannelListener controlChannelListener);

        /// <summary>
        /// Because the dictionary is concurrent, it can be read on several threads while channels
        /// open and close.
        /// </summary>
        ConcurrentDictionary<String, GigEVision_StreamChannelListener> GenICam_StreamChannel_ListenerList { get; }
    }
}
