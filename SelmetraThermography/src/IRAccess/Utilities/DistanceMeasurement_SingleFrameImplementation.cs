using System;

using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// The distance to the target that one frame, or the image info, holds.
    /// </summary>
    public class DistanceMeasurement_SingleFrameImplementation : DistanceMeasurementData
    {
        /// <summary>
        /// Wraps the stored reading; a null source reads as NaN.
        /// </summary>
        public static DistanceMeasurement_SingleFrameImplementation New(DISTANCE_READING source)
        {
            DistanceMeasurement_SingleFrameImplementation instance = new DistanceMeasurement_SingleFrameImplementation() { _source = source };

            return (instance);
        }

        #region DistanceMeasurementData interface
        /// <summary>
        /// The measured distance in millimetres, or NaN when none is stored.
        /// </summary>
        public Double GetDistanceInMillimeters(int frameIndex)
        {
            Double result = Double.NaN;

            if (_source != null)
            {
                result = _source.distanceInMillimeters;
            }

            return (result);
        }
        #endregion

        private DISTANCE_READING _source;
    }
}
