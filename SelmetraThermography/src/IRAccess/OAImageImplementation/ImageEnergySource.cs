using System.ComponentModel;
using System.Drawing;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Energy values (sensor counts corrected for emissivity, background and transmission) of an
    /// image's frames. PropertyChanged reports EBT changes by the names NotifyEBTChanged is given.
    /// </summary>
    public interface ImageEnergySource : SingleFrameDataProvider, INotifyPropertyChanged
    {
        /// <summary>
        /// Energy values of a whole frame, optionally rescaled to the picture-in-picture area,
        /// with the frame's IR scale factor and calibration range index.
        /// </summary>
        int[,] GetEnergyValues(int frameIndex, bool scaledToPIPDimensions, out int irScaleFactor, out int calRangeIndex);

        /// <summary>Energy values of a region of a frame.</summary>
        int[,] GetEnergyValues(int frameIndex, Rectangle region, EmissivityBGTempTransmission ebtInfo, out int irScaleFactor, out int calRangeIndex);

        /// <summary>Energy value of one pixel of a frame.</summary>
        int GetEnergyValue(int frameIndex, Point p, EmissivityBGTempTransmission ebtInfo, out int irScaleFactor, out int calRangeIndex);

        /// <summary>Lowest and highest energy of a frame and its calibration range index.</summary>
        bool GetMinMax(int frameIndex, out int minEnergyValue, out int maxEnergyValue, out int calRangeIndex);

        /// <summary>Sensor positions of the lowest and highest energy of a frame.</summary>
        void GetMinMaxLocations(int frameIndex, out Point ptMin, out Point ptMax);

        /// <summary>
        /// Tells the source that the named EBT value ("Emissivity", "BackgroundTemperature",
        /// "Transmissivity") has changed.
        /// </summary>
        void NotifyEBTChanged(string propertyName);
    }
}
