using System.Drawing;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    /// <summary>
    /// Energy extremes of one frame and where they lie, and the energy at its centre point.
    /// </summary>
    public class MarkerStatistics
    {
        /// <summary>Lowest energy of the frame.</summary>
        public int ColdPoint_Energy { get; set; }

        /// <summary>Sensor position of the lowest energy.</summary>
        public Point Coldpoint_Index { get; set; }

        /// <summary>Highest energy of the frame.</summary>
        public int Hotpoint_Energy { get; set; }

        /// <summary>Sensor position of the highest energy.</summary>
        public Point Hotpoint_Index { get; set; }

        /// <summary>Energy at the centre point of the frame.</summary>
        public int CenterpointValue_Energy { get; set; }
    }
}
