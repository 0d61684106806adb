using System;

using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// The humidity adjustment that the image info of one frame holds.
    /// </summary>
    public class HumidityAdjustmentData_SingleFrameImplementation : HumidityAdjustmentData
    {
        /// <summary>
        /// Wraps the stored reading; a null source reads as NaN.
        /// </summary>
        public static HumidityAdjustmentData_SingleFrameImplementation New(HUMIDITY_ADJUSTMENT source)
        {
            HumidityAdjustmentData_SingleFrameImplementation instance = new HumidityAdjustmentData_SingleFrameImplementation() { _source = source };

            return (instance);
        }

        #region HumidityAdjustmentData interface
        /// <summary>
        /// The relative humidity (percent) the camera used, or NaN when none is stored.
        /// </summary>
        public Double GetHumidityAdjustment(int frameIndex)
        {
            Double result = Double.NaN;

            if (_source != null)
            {
                result = _source.humidityAdjustment;
            }

            return (result);
        }
        #endregion

        private HUMIDITY_ADJUSTMENT _source;
    }
}
