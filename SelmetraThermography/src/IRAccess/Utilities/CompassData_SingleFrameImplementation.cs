using System;

using Selmetra.Thermography.IRAccess.LegacyIS2;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// The compass reading of one frame, from the image info or from the frame header of a legacy
    /// Romulus image. Neither message carries a heading field, so the object only tells that a
    /// reading is stored (the image returns null when none is).
    /// </summary>
    public class CompassData_SingleFrameImplementation : CompassData
    {
        /// <summary>
        /// For the reading stored in the image info.
        /// </summary>
        public static CompassData_SingleFrameImplementation New(COMPASS_READING source)
        {
            return (new CompassData_SingleFrameImplementation());
        }

        /// <summary>
        /// For the frame header of a legacy Romulus image.
        /// </summary>
        public static CompassData_SingleFrameImplementation New(T_DATA_HEADER_V2 legacyHeader)
        {
            return (new CompassData_SingleFrameImplementation());
        }
    }
}
