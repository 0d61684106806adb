/*
 * Keeps one GenICam control-channel listener per host address in a shared static
 * ConcurrentDictionary. CreateCameraConnection closes and replaces any listener already held for a
 * host. CloseCameraConnection removes the listener for a host and closes it. StopThreads is a
 * one-way shutdown: it closes every listener, empties the dictionary and sets a flag. After that,
 * the lookup and connection methods return null.
 */
using System.Collections.Concurrent;

namespace Selmetra.Thermography.GigE
{
    public class GenICam_ControlChannelAgent
    {
        /// <summary>
        /// Set only by StopThreads and never cleared, so a stopped agent cannot be restarted within
        /// the process.
        /// </summary>
        static bool _stopRequested = false;

        public GenICam_ControlChannelAgent()
        {
        }

        static public void StopThreads()
        {
            _stopRequested = true;
            // Only StopThreads locks the dictionary; the other methods rely on the dictionary's
            // own atomic TryGetValue and TryRemove.
            lock (_GenICam_ControlChannel_ListenerList)
            {
                foreach (GenICam_ControlChannelListener _Listener in _GenICam_ControlChannel_ListenerList.Values)
                {
                    if (_Listener != null)
                    {
                        _Listener.CloseConnection();
                    }
                }
                _GenICam_ControlChannel_ListenerList.Clear();
            }
        }

        static ConcurrentDictionary<string, GenICam_ControlChannelListener> _GenICam_ControlChannel_ListenerList = new ConcurrentDictionary<string, GenICam_ControlChannelListener>();
        static public ConcurrentDictionary<string, GenICam_ControlChannelListener> GenICam_ControlChannel_ListenerList
        {
            get
            {
                // Returns null after a stop, so any caller using this property directly must check
                // for null.
                return _stopRequested ? null : _GenICam_ControlChannel_ListenerList;
            }
        }

        static public GenICam_ControlChannelListener GetListener(string hostAddr)
        {
            if (_stopRequested)
                return null;

            GenICam_ControlChannelListener ret;
            GenICam_ControlChannel_ListenerList.TryGetValue(hostAddr, out ret);
            return ret;
        }

        static public string CreateCameraConnection(string hostAddr, string cameraAddr)
        {
            if (_stopRequested)
                return null;

            GenICam_ControlChannelListener oldListener;
            if (GenICam_ControlChannel_ListenerList.TryRemove(hostAddr, out oldListener) && oldListener != null)
            {
                oldListener.CloseConnection();
            }
            GenICam_ControlChannelListener genICamListener = new GenICam_ControlChannelListener(hostAddr, cameraAddr);
            // Replaces any listener already held for hostAddr after closing the old one.
            GenICam_ControlChannel_ListenerList[hostAddr] = genICamListener;
            // The host address is returned as the key that GetListener and CloseCameraConnection
            // expect.
            return hostAddr;
        }

        static public string CloseCameraConnection(string hostAddr)
        {
            if (_stopRequested)
                return null;

            GenICam_ControlChannelListener ret;
            GenICam_ControlChannel_ListenerList.TryRemove(hostAddr, out ret);
            if (ret != null)
            {
                ret.CloseConnection();
            }
            // Returns an empty string whether or not a listener existed for the host; null comes
            // back only after a stop.
            return string.Empty;
        }
    }
}
