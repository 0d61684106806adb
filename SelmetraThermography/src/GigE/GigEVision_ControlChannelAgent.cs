/*
 * Keeps one static, process-wide table of control-channel listeners keyed by host address, so
 * every caller shares the same set of connections. Creating a connection stores a new listener
 * under its host address, and lookups read it back by that key. Closing removes the listener from
 * the table and then shuts it down, while StopThreads shuts down every stored listener and empties
 * the table.
 */
using System.Net.Sockets;
using System.Collections.Concurrent;
using IRAccess.EventsUtility;
using Selmetra.Thermography.GigE.GVSP;

namespace Selmetra.Thermography.GigE
{
  public class GigEVision_ControlChannelAgent
  {
    /// <summary>
    ///  <listheader><description>Method: GigEVision_ControlChannelAgent()</description></listheader>
    ///  <para/> <description> Constructor </description>
    ///  <para/> Creates the GigEVision_ControlChannelAgent instance.
    /// </summary>
    public GigEVision_ControlChannelAgent() { }

    public static void StopThreads()
    {
      // Close all connections
      lock (_GigEVision_ControlChannel_ListenerList)
      {
        // Null entries are skipped, and the table is cleared only after every listener has been
        // closed, so later GetListener calls return null.
        foreach (GigEVision_ControlChannelListener camera in _GigEVision_ControlChannel_ListenerList.Values)
        {
          if (camera != null)
          {
            camera.CloseConnection();
          }
        }
        _GigEVision_ControlChannel_ListenerList.Clear();
      }
    }

    public static ConcurrentDictionary<string, GigEVision_ControlChannelListener> GigEVisionControlChannelListenerList
    {
      get
      {
        return _GigEVision_ControlChannel_ListenerList;
      }
    }

    private static ConcurrentDictionary<string, GigEVision_ControlChannelListener> _GigEVision_ControlChannel_ListenerList = new ConcurrentDictionary<string, GigEVision_ControlChannelListener>();

    public static GigEVision_ControlChannelListener GetListener(string hostAddr)
    {
      GigEVision_ControlChannelListener listener = null;
      _GigEVision_ControlChannel_ListenerList.TryGetValue(hostAddr, out listener);

      return listener;
    }

    public static string CreateCameraConnection(string hostAddr, string cameraAddr)
    {
      GigEVision_ControlChannelListener connect = new GigEVision_ControlChannelListener(hostAddr, cameraAddr);
      // The indexer adds or replaces, so a second call for the same host address leaves only the
      // newest listener in the table.
      _GigEVision_ControlChannel_ListenerList[hostAddr] = connect;

      return hostAddr;
    }

    public static string CloseCameraConnection(string hostAddr)
    {
      GigEVision_ControlChannelListener ds = null;
      // The listener is removed before it is closed, so lookups no longer find it; an unknown
      // address leaves ds null and nothing is closed.
      _GigEVision_ControlChannel_ListenerList.TryRemove(hostAddr, out ds);

      if (ds != null)
      {
        ds.CloseConnection();
      }

      return string.Empty;
    }
  }
}
