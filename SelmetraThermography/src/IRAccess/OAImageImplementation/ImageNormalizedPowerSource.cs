using System;
using System.Drawing;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Reads normalized power data from IR frames, in addition to the pixel values of
    /// ImagePixelValueSource.
    /// </summary>
    public interface ImageNormalizedPowerSource : ImagePixelValueSource
    {
        // Summary:
        //     Gets the 2D array of normalized power values for a particular frame.
        //
        // Parameters:
        //   frameIndex:
        //     Specifies the frame index to query.
        //
        //   scaledToPIPDimensions:
        //     If true, the normalized power values are scaled to match the dimensions of
        //     the picture-in-picture image.
        float[,] GetNormalizedPowerValues(Int32 frameIndex, Boolean scaledToPIPDimensions);

        // Summary:
        //     Gets the 2D array of normalized power values for a particular frame and sub-region
        //     of that frame.
        //
        // Parameters:
        //   frameIndex:
        //     Specifies the frame index to query.
        //
        //   region:
        //     Describes a sub-region of the frame for the query.
        float[,] GetNormalizedPowerValues(Int32 frameIndex, Rectangle region);

        // Summary:
        //     Gets the normalized power value at a specific point in the given frame.
        //
        // Parameters:
        //   frameIndex:
        //     Specifies the frame index to query.
        //
        //   p:
        //     Specifies the point to query for the given frame
        float GetNormalizedPowerValue(Int32 frameIndex, Point p);

        // Summary:
        //     Gets the minimum and maximum values of the normalized power data for a specific
        //     frame.
        //
        // Parameters:
        //   frameIndex:
        //     Specifies the frame index to query.
        //
        //   minFrameValue:
        //     Minimum value for the frame.
        //
        //   maxFrameValue:
        //     Maximum value for the frame.
        Boolean GetMinMax(Int32 frameIndex, out Single minFrameValue, out Single maxFrameValue);

        // Summary:
        //     Gets the lookup table used to convert raw energy values to normalized power
        //     for a given IR_CalRange.
        //
        // Parameters:
        //   calRangeIndex:
        //     Specifies the IR_CalRange index for the query.
        //
        //   minEnergy:
        //     Minimum energy value supported by the table.
        //
        //   maxEnergy:
        //     Maximum energy value supported by the table.
        Single[] GetEnergyToNormalizedPowerTable(Int32 calRangeIndex, out Int32 minEnergy, out Int32 maxEnergy);
    }
}
