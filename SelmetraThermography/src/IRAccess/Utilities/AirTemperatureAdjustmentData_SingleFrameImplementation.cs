/*
 * Adapts a single AIR_TEMPERATURE_ADJUSTMENT message to the AirTemperatureAdjustmentData
 * interface, returning one value for all frames.
 */
using System;

using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    public class AirTemperatureAdjustmentData_SingleFrameImplementation : AirTemperatureAdjustmentData
    {
        /// <summary>
        /// Stores source so its value is read on each call; New is the only place _source is set.
        /// </summary>
        public static AirTemperatureAdjustmentData_SingleFrameImplementation New(AIR_TEMPERATURE_ADJUSTMENT source)
        {
            AirTemperatureAdjustmentData_SingleFrameImplementation instance = new AirTemperatureAdjustmentData_SingleFrameImplementation() { _source = source };

            return (instance);
        }

        #region AirTemperatureAdjustmentData interface
        /// <summary>
        /// frameIndex is not used: every index gets the source's airTemperatureAdjustment, or NaN
        /// when no source was given.
        /// </summary>
        public Double GetAirTemperatureAdjustment(int frameIndex)
        {
            Double result = Double.NaN;
            
            if ( _source != null )
            {
                result = _source.airTemperatureAdjustment;
            }

            return (result);
        }
        #endregion

        private AIR_TEMPERATURE_ADJUSTMENT _source;

        /// <summary>
        /// An instance made this way has a null _source, so its getter returns NaN.
        /// </summary>
        public AirTemperatureAdjustmentData_SingleFrameImplementation () {}
    }  // End of public class AirTemperatureAdjustmentData_SingleFrameImplementation
}  // End of namepsace
