using System;
using System.Threading;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    unsafe public partial class LosslessHighCompressionEncoder
    {
        /// <summary>
        /// The delta frame that LosslessHighCompressionDecoder adds to the previous frame: the
        /// HeaderLength header bytes as they are, then one sbyte per 16-bit pixel. The pixels are
        /// split into header.NumOfChunks parts, each diffed by a TimeDelta on the thread pool.
        /// Without a previous frame of the same size, or when a pixel moved by 128 or more,
        /// isKeyFrame stays as it is and the current frame comes back unchanged.
        /// </summary>
        private static byte[] DiffEncode(byte[] currentData, byte[] previousData, ref bool isKeyFrame, LosslessHighCompressionStandardHeader header)
        {
            if (previousData == null || previousData.Length != currentData.Length)
                return currentData;

            int headerLength = header.HeaderLength;
            int numOfChunks = header.NumOfChunks;
            int pixelBytes = currentData.Length - headerLength;
            int chunkBytes = (pixelBytes / 2 + numOfChunks - 1) / numOfChunks * 2;

            TimeDelta[] deltas = new TimeDelta[numOfChunks];
            ManualResetEvent[] doneEvents = new ManualResetEvent[numOfChunks];
            for (int ii = 0; ii < numOfChunks; ii++)
            {
                int start = headerLength + Math.Min(ii * chunkBytes, pixelBytes);
                int length = Math.Min(chunkBytes, currentData.Length - start);
                byte[] current = new byte[length];
                byte[] previous = new byte[length];
                Buffer.BlockCopy(currentData, start, current, 0, length);
                Buffer.BlockCopy(previousData, start, previous, 0, length);
                doneEvents[ii] = new ManualResetEvent(false);
                deltas[ii] = new TimeDelta(current, previous, doneEvents[ii]);
                ThreadPool.QueueUserWorkItem(deltas[ii].ThreadPoolCallback);
            }

            byte[] outData = new byte[headerLength + pixelBytes / 2];
            Buffer.BlockCopy(currentData, 0, outData, 0, headerLength);
            int pos = headerLength;
            bool failed = false;
            for (int ii = 0; ii < numOfChunks; ii++)
            {
                // One wait per event: WaitAll is refused on an STA (UI) thread.
                doneEvents[ii].WaitOne();
                doneEvents[ii].Close();
                failed |= deltas[ii].Failed;
                Buffer.BlockCopy(deltas[ii].OutData, 0, outData, pos, deltas[ii].OutData.Length);
                pos += deltas[ii].OutData.Length;
            }

            if (failed)
                return currentData;
            isKeyFrame = false;
            return outData;
        }
    }
}
