using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Energy source of a Phantom camera's live view: the frames handed to AddFrame, by their
    /// frame index, of which it keeps the newest ten.
    /// </summary>
    public class ImageEnergySource_Phantom_Realtime : ImageEnergySource_Phantom, IDisposable
    {
        private const int _MAXIMUM_STORED_FRAMES = 10;

        private readonly SortedDictionary<int, IRDataFrame_Phantom> _frames = new SortedDictionary<int, IRDataFrame_Phantom>();

        private ImageEnergySource_Phantom_Realtime()
        {
        }

        /// <summary>
        /// An empty live source. vlFrameCallback (may be null) gives the visible-light metadata of
        /// a frame; imageType and sourceData are not read.
        /// </summary>
        public static ImageEnergySource_Phantom_Realtime New(ImageTypes imageType, GetControlImageMetaData vlFrameCallback, ref Dictionary<string, object> sourceData)
        {
            return new ImageEnergySource_Phantom_Realtime { _vlFrameCallback = vlFrameCallback };
        }

        /// <summary>
        /// Stores a frame under its FrameIndex, dropping the oldest stored frames beyond ten.
        /// </summary>
        public void AddFrame(IRDataFrame_Phantom frame)
        {
            lock (_frames)
            {
                _frames[frame.FrameIndex] = frame;
                while (_frames.Count > _MAXIMUM_STORED_FRAMES)
                {
                    _frames.Remove(_frames.Keys.First());
                }
            }
        }

        /// <summary>
        /// The stored frame of the given index (-1: the newest), or null.
        /// </summary>
        public override IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex)
        {
            IRDataFrame_Phantom frame = null;
            lock (_frames)
            {
                if (frameIndex == -1)
                {
                    frame = _frames.Values.LastOrDefault();
                }
                else
                {
                    _frames.TryGetValue(frameIndex, out frame);
                }
            }
            return frame;
        }

        /// <summary>
        /// Forgets the stored frames.
        /// </summary>
        public void Dispose()
        {
            lock (_frames)
            {
                _frames.Clear();
            }
        }
    }
}
