/*
 * Holds one process-wide EngineManager. Start creates it, Stop calls StopScanning and clears it,
 * and Instance returns null before Start and after Stop.
 */
namespace Selmetra.Thermography.IRAccess.Streaming
{
    public static class StreamingCameraEngine
    {
        private static EngineManager _manager;

        public static bool Start()
        {
            // Each call creates a new manager and replaces any earlier one.
            _manager = new EngineManager();

            return _manager != null;
        }

        public static bool Stop()
        {
            if (_manager != null)
            {
                _manager.StopScanning();

                _manager = null;
            }

            return true;
        }

        public static EngineManager Instance
        {
            get
            {
                return _manager;
            }
        }
    }
}
