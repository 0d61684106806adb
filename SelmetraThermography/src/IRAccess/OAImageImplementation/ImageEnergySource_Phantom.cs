using System.ComponentModel;
using System.Drawing;
using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Energy values of Phantom frames: the counts of each IRDataFrame_Phantom, which the derived
    /// source gives for a frame index. The counts are handed on as the camera measured them;
    /// ImageTemperatureSource_Phantom applies emissivity, background and transmission through the
    /// device SDK's temperature algorithm, with the frame's header that GetIrbIRHeader gives.
    /// </summary>
    public abstract class ImageEnergySource_Phantom : ImageEnergySource
    {
        /// <summary>
        /// Gives the visible-light metadata of a frame, whose picture-in-picture area the energy
        /// is rescaled to on request; may be null.
        /// </summary>
        protected GetControlImageMetaData _vlFrameCallback = null;

        /// <summary>Reports EBT changes by the names NotifyEBTChanged is given.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The frame of the given index (an IRDataFrame_Phantom), or null.</summary>
        public abstract IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex);

        /// <summary>
        /// A copy of the IR data header of the given frame (-1: the newest frame of a live source,
        /// the first of a file), so that changing it leaves the frame's own header as it was; null
        /// when there is no such frame.
        /// </summary>
        public PhantomWrapper.VC_IRB_IRDATA_HEADER GetIrbIRHeader(int frameIndex)
        {
            IRDataFrame_Phantom frame = GetIRDataFrameForSingleFrame(frameIndex) as IRDataFrame_Phantom;
            return frame?.IrbIRHeader?.Duplicate();
        }

        /// <summary>
        /// The frame's own counts, irScaleFactor 1 and the frame's calibration range index.
        /// </summary>
        private int[,] GetEnergyFrame(int frameIndex, out int irScaleFactor, out int calRangeIndex)
        {
            IRDataFrame_Phantom frame = GetIRDataFrameForSingleFrame(frameIndex) as IRDataFrame_Phantom;
            irScaleFactor = 1;
            calRangeIndex = frame != null ? frame.CalRangeIndex : 0;
            return frame?.PixelData;
        }

        /// <summary>
        /// A copy of the frame's counts [x, y], rescaled to the picture-in-picture area when asked
        /// and the frame's visible-light metadata has one (Phantom images have none: -1).
        /// </summary>
        public int[,] GetEnergyValues(int frameIndex, bool scaledToPIPDimensions, out int irScaleFactor, out int calRangeIndex)
        {
            int[,] energy = GetEnergyFrame(frameIndex, out irScaleFactor, out calRangeIndex);
            VL_IMAGE_METADATA_VGPB vlMetadata = (energy != null && scaledToPIPDimensions && _vlFrameCallback != null) ? _vlFrameCallback(frameIndex) : null;

            if (vlMetadata != null && vlMetadata.pipModeAreaWidth > 0 && vlMetadata.pipModeAreaHeight > 0)
            {
                return PixelUtilities.RescaleUsingNearestNeighbor(energy, vlMetadata.pipModeAreaWidth, vlMetadata.pipModeAreaHeight);
            }
            return (int[,])energy?.Clone();
        }

        /// <summary>
        /// The counts of a region of the frame; a region with negative width and height means the
        /// whole frame. ebtInfo is not applied here (see the class summary).
        /// </summary>
        public int[,] GetEnergyValues(int frameIndex, Rectangle region, EmissivityBGTempTransmission ebtInfo, out int irScaleFactor, out int calRangeIndex)
        {
            int[,] energy = GetEnergyFrame(frameIndex, out irScaleFactor, out calRangeIndex);
            return (region.Width < 0 && region.Height < 0) ? (int[,])energy?.Clone() : PixelUtilities.SelectRegion(energy, region);
        }

        /// <summary>
        /// The count of one pixel of the frame, or int.MaxValue when there is no such frame.
        /// ebtInfo is not applied here (see the class summary).
        /// </summary>
        public int GetEnergyValue(int frameIndex, Point p, EmissivityBGTempTransmission ebtInfo, out int irScaleFactor, out int calRangeIndex)
        {
            int[,] energy = GetEnergyFrame(frameIndex, out irScaleFactor, out calRangeIndex);
            return energy != null ? energy[p.X, p.Y] : int.MaxValue;
        }

        /// <summary>
        /// Lowest and highest count of the frame; false (and zeros) when there is no such frame.
        /// </summary>
        public bool GetMinMax(int frameIndex, out int minEnergyValue, out int maxEnergyValue, out int calRangeIndex)
        {
            Point ptMin, ptMax;
            int irScaleFactor;
            int[,] energy = GetEnergyFrame(frameIndex, out irScaleFactor, out calRangeIndex);
            FindMinMax(energy, out ptMin, out ptMax);
            minEnergyValue = energy != null ? energy[ptMin.X, ptMin.Y] : 0;
            maxEnergyValue = energy != null ? energy[ptMax.X, ptMax.Y] : 0;
            return energy != null;
        }

        /// <summary>
        /// Pixels of the lowest and highest count of the frame (the first of each in row order);
        /// (0, 0) when there is no such frame.
        /// </summary>
        public void GetMinMaxLocations(int frameIndex, out Point ptMin, out Point ptMax)
        {
            int irScaleFactor, calRangeIndex;
            FindMinMax(GetEnergyFrame(frameIndex, out irScaleFactor, out calRangeIndex), out ptMin, out ptMax);
        }

        private static void FindMinMax(int[,] energy, out Point ptMin, out Point ptMax)
        {
            ptMin = ptMax = Point.Empty;
            for (int y = 0; energy != null && y < energy.GetLength(1); y++)
            {
                for (int x = 0; x < energy.GetLength(0); x++)
                {
                    if (energy[x, y] < energy[ptMin.X, ptMin.Y])
                    {
                        ptMin = new Point(x, y);
                    }
                    if (energy[x, y] > energy[ptMax.X, ptMax.Y])
                    {
                        ptMax = new Point(x, y);
                    }
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged with the name of the EBT value that changed, so that the users
        /// of this source rebuild what depends on it.
        /// </summary>
        public void NotifyEBTChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
