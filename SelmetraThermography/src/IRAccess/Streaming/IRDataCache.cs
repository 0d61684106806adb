using System.Collections.Generic;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    /// <summary>
    /// The most recently decoded movie frames, at most a fixed number; the oldest is dropped first.
    /// </summary>
    public class IRDataCache
    {
        private readonly int _maxItems;
        private readonly Queue<IRDataInstance> _items = new Queue<IRDataInstance>();

        /// <summary>A cache that holds at most maxItems frames.</summary>
        public IRDataCache(int maxItems)
        {
            _maxItems = maxItems;
        }

        /// <summary>
        /// Adds a decoded frame, dropping the oldest frames beyond the limit.
        /// </summary>
        public void Enqueue(IRDataInstance frame)
        {
            _items.Enqueue(frame);
            while (_items.Count > _maxItems)
            {
                _items.Dequeue();
            }
        }

        /// <summary>
        /// The cached frame closest below or at frameNumber, but not before indexFrameNumber (the
        /// frame decoding starts from), or null when none lies in that span.
        /// </summary>
        public IRDataInstance findNearestFrame(int frameNumber, int indexFrameNumber)
        {
            IRDataInstance nearest = null;
            foreach (IRDataInstance item in _items)
            {
                if (item.FrameNumber >= indexFrameNumber && item.FrameNumber <= frameNumber
                    && (nearest == null || item.FrameNumber >= nearest.FrameNumber))
                {
                    nearest = item;
                }
            }
            return nearest;
        }
    }
}
