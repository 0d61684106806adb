using System;
using System.Collections.Generic;
using System.Linq;
using Selmetra.Thermography.IRAccess.Streaming;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Energies of the frames a streaming camera sends, as they are added; the latest frames are
    /// kept.
    /// </summary>
    public class ImageEnergySource_Streaming_Realtime : ImageEnergySource_Streaming, IDisposable
    {
        private const int _maxKeptFrames = 10;
        private IRDataFrame_Streaming _latestFrame;

        /// <summary>An energy source, empty until frames are added, over the live image's dictionary.</summary>
        public static ImageEnergySource_Streaming_Realtime New(ImageTypes imageType, EmissivityBGTempTransmission ebt,
            ref Dictionary<string, object> sourceData)
        {
            return new ImageEnergySource_Streaming_Realtime()
            {
                EBTInfo = ebt,
                SourceData = sourceData,
            };
        }

        /// <summary>
        /// Adds a frame the camera sent; the oldest frames beyond the kept number are dropped.
        /// </summary>
        public void AddFrame(IRDataFrame_Streaming frame)
        {
            lock (_frameCache)
            {
                _frameCache[frame.FrameIndex] = frame;
                _latestFrame = frame;
                while (_frameCache.Count > _maxKeptFrames)
                {
                    _frameCache.Remove(_frameCache.Keys.Min());
                }
            }
        }

        /// <summary>The kept frame of that index, else the latest frame (null before the first).</summary>
        public override IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex)
        {
            lock (_frameCache)
            {
                IRDataFrame frame;
                if (_frameCache.TryGetValue(frameIndex, out frame))
                {
                    return frame;
                }
                return _latestFrame;
            }
        }

        /// <summary>Drops the kept frames.</summary>
        public void Dispose()
        {
            lock (_frameCache)
            {
                _frameCache.Clear();
                _latestFrame = null;
            }
        }
    }
}
