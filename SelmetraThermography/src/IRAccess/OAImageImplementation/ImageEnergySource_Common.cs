using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// What the energy sources share: the image's dictionary, its EBT, and energy values made from
    /// the pixels of the frames a subclass reads, corrected for emissivity, background and
    /// transmission through the Gemini calibration curves the image holds.
    /// </summary>
    public abstract class ImageEnergySource_Common : ImageEnergySource
    {
        /// <summary>Path of the file the image was opened from.</summary>
        protected string _fileName;

        /// <summary>The image's emissivity, background and transmission.</summary>
        protected EmissivityBGTempTransmission _ebtInfo;

        /// <summary>Frames already read, by frame index.</summary>
        protected Dictionary<int, IRDataFrame> _frameCache = new Dictionary<int, IRDataFrame>();

        /// <summary>Raised by NotifyEBTChanged with the name of the changed EBT value.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Path of the file the image was opened from.</summary>
        protected string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        /// <summary>The image's emissivity, background and transmission.</summary>
        protected EmissivityBGTempTransmission EBTInfo
        {
            get { return _ebtInfo; }
            set { _ebtInfo = value; }
        }

        /// <summary>Gives the visible-light metadata of a frame; null reads it from SourceData.</summary>
        protected GetControlImageMetaData VLFrameCallback { get; set; }

        /// <summary>The image's dictionary.</summary>
        protected Dictionary<string, object> SourceData { get; set; }

        /// <summary>The IR frame of the given index, or null.</summary>
        public abstract IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex);

        /// <summary>
        /// A copy of the frame's pixels, with its IR scale factor and calibration range index; null
        /// (and both 0) when the frame cannot be read.
        /// </summary>
        protected int[,] GetEnergyFrame(int frameIndex, out int irScaleFactor, out int calRangeIndex)
        {
            irScaleFactor = 0;
            calRangeIndex = 0;
            IRDataFrame frame = GetIRDataFrameForSingleFrame(frameIndex);
            if (frame == null || frame.PixelData == null)
            {
                return null;
            }
            irScaleFactor = frame.IRScaleFactor;
            calRangeIndex = frame.CalRangeIndex;
            return (int[,])frame.PixelData.Clone();
        }

        /// <summary>The visible-light metadata of a frame.</summary>
        protected VL_IMAGE_METADATA_VGPB GetVLDataFrame(int frameIndex)
        {
            if (VLFrameCallback != null)
            {
                return VLFrameCallback(frameIndex);
            }
            return DictionaryBufferHelpers.GetControlImageMetaDataForSingleFrame(frameIndex, SourceData);
        }

        /// <summary>
        /// Turns measured energies into object energies, in place, with the given EBT (the image's
        /// when null) and the calibration range the frame was taken in.
        /// </summary>
        protected virtual void AdjustEnergyForEBT(int calRangeIndex, ref int[,] energies, EmissivityBGTempTransmission ebtInfo)
        {
            CALIBRATION_RANGE_INFO_VGPB calRange = DictionaryBufferHelpers.GetCalibrationData_Gemini(SourceData).calRangesInfo[calRangeIndex];
            int minEnergy = ImageTemperatureSource_Gemini.GraybodyEnergyForTemperature(calRange.minDisplayableTempC, calRange);
            int maxEnergy = ImageTemperatureSource_Gemini.GraybodyEnergyForTemperature(calRange.maxDisplayableTempC, calRange);
            ImageTemperatureSource_Gemini.AdjustForEBT(ref energies, ebtInfo ?? _ebtInfo, minEnergy, maxEnergy, calRange);
        }

        /// <summary>
        /// Energies of a whole frame with the image's EBT, rescaled to the picture-in-picture area
        /// when asked.
        /// </summary>
        public virtual int[,] GetEnergyValues(int frameIndex, bool scaledToPIPDimensions, out int irScaleFactor, out int calRangeIndex)
        {
            int[,] energies = GetEnergyFrame(frameIndex, out irScaleFactor, out calRangeIndex);
            if (energies == null)
            {
                return null;
            }
            AdjustEnergyForEBT(calRangeIndex, ref energies, _ebtInfo);
            if (scaledToPIPDimensions)
            {
                VL_IMAGE_METADATA_VGPB vlMetadata = GetVLDataFrame(frameIndex);
                energies = PixelUtilities.RescaleUsingNearestNeighbor<int>(energies, vlMetadata.pipModeAreaWidth, vlMetadata.pipModeAreaHeight);
            }
            return energies;
        }

        /// <summary>
        /// Energies with the given EBT (the image's when null): the whole frame when the region is
        /// negative in both sizes or the frame's size, rescaled when larger in both, else cropped.
        /// </summary>
        public virtual int[,] GetEnergyValues(int frameIndex, Rectangle region, EmissivityBGTempTransmission ebtInfo, out int irScaleFactor, out int calRangeIndex)
        {
            int[,] energies = GetEnergyFrame(frameIndex, out irScaleFactor, out calRangeIndex);
            if (energies == null)
            {
                return null;
            }
            AdjustEnergyForEBT(calRangeIndex, ref energies, ebtInfo);
            int width = energies.GetLength(0);
            int height = energies.GetLength(1);
            if ((region.Width < 0 && region.Height < 0) || (region.Width == width && region.Height == height))
            {
                return energies;
            }
            if (region.Width > width && region.Height > height)
            {
                return PixelUtilities.RescaleUsingNearestNeighbor<int>(energies, region.Width, region.Height);
            }
            return PixelUtilities.SelectRegion(energies, region);
        }

        /// <summary>
        /// Energy of one pixel, corrected only when an EBT is given; int.MaxValue when the frame
        /// cannot be read.
        /// </summary>
        public virtual int GetEnergyValue(int frameIndex, Point p, EmissivityBGTempTransmission ebtInfo, out int irScaleFactor, out int calRangeIndex)
        {
            int[,] energies = GetEnergyFrame(frameIndex, out irScaleFactor, out calRangeIndex);
            if (energies == null)
            {
                return int.MaxValue;
            }
            int[,] pixel = new int[1, 1];
            pixel[0, 0] = energies[p.X, p.Y];
            if (ebtInfo != null)
            {
                AdjustEnergyForEBT(calRangeIndex, ref pixel, ebtInfo);
            }
            return pixel[0, 0];
        }

        /// <summary>Lowest and highest energy of a frame with the image's EBT.</summary>
        public bool GetMinMax(int frameIndex, out int minEnergyValue, out int maxEnergyValue, out int calRangeIndex)
        {
            Point ptMin, ptMax;
            return FindMinMax(frameIndex, out minEnergyValue, out ptMin, out maxEnergyValue, out ptMax, out calRangeIndex);
        }

        /// <summary>Sensor positions of the lowest and highest energy of a frame.</summary>
        public void GetMinMaxLocations(int frameIndex, out Point ptMin, out Point ptMax)
        {
            int minEnergyValue, maxEnergyValue, calRangeIndex;
            FindMinMax(frameIndex, out minEnergyValue, out ptMin, out maxEnergyValue, out ptMax, out calRangeIndex);
        }

        /// <summary>
        /// Scans the frame's corrected energies; the first pixel in row order wins a tie. False,
        /// with zero values, when the frame cannot be read.
        /// </summary>
        private bool FindMinMax(int frameIndex, out int minEnergyValue, out Point ptMin, out int maxEnergyValue, out Point ptMax, out int calRangeIndex)
        {
            int irScaleFactor;
            minEnergyValue = maxEnergyValue = 0;
            ptMin = ptMax = Point.Empty;
            int[,] energies = GetEnergyValues(frameIndex, false, out irScaleFactor, out calRangeIndex);
            if (energies == null)
            {
                return false;
            }
            minEnergyValue = int.MaxValue;
            maxEnergyValue = int.MinValue;
            for (int y = 0; y < energies.GetLength(1); y++)
            {
                for (int x = 0; x < energies.GetLength(0); x++)
                {
                    if (energies[x, y] < minEnergyValue)
                    {
                        minEnergyValue = energies[x, y];
                        ptMin = new Point(x, y);
                    }
                    if (energies[x, y] > maxEnergyValue)
                    {
                        maxEnergyValue = energies[x, y];
                        ptMax = new Point(x, y);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Tells the listeners (the colour engine) that the named EBT value has changed, so that
        /// they drop what they built with the old one.
        /// </summary>
        public void NotifyEBTChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
