/*
 * Builds a single-frame IR source from raw byte buffers. Load decodes the frame header through
 * StreamingHeaderHandler, then reads the IR bytes as a width × height grid of little-endian UInt16
 * values. GetIRDataFrameForSingleFrame wraps that grid in one IRDataFrame_Streaming, using the
 * header's timestamp. Dispose releases the temporary file reference and the frame's buffers.
 */
using System;
using Selmetra.Thermography.IRAccess.OAImageImplementation;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using Selmetra.Thermography.IRAccess.Utilities;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    internal class StreamingSingleFrameDataProvider
      : SingleFrameDataProvider, IDisposable
    {
        TemporaryFileProxy _tempFile = null;
        IRDataFrame_Streaming _dataFrame = null;
        StreamingHeaderHandler.StreamingHeader _irHeader;
        ushort[] _irDataArray = null;
        ushort[,] _pixels = null;
        byte[] _frameHeader = null;

        public static StreamingSingleFrameDataProvider New(byte[] irData, byte[] frameHdr, byte[] vlData = null)
        {
            StreamingSingleFrameDataProvider sg = new StreamingSingleFrameDataProvider();
            sg.Load(irData, frameHdr, vlData);
            return sg;
        }

        private StreamingSingleFrameDataProvider()
        {

        }

        /// <summary>
        /// Locking the instance keeps a concurrent Dispose from interleaving. The temp file field
        /// is nulled after release, so a second call does not release it again.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                if (this._tempFile != null)
                {
                    this._tempFile.ReleaseReference();
                    this._tempFile = null;
                }

                if (this._dataFrame != null)
                    this._dataFrame.Dispose();

                this._irDataArray = null;
                this._pixels = null;
                this._frameHeader = null;
            }
        }

        /// <summary>
        /// Returns false when frameHdr is null or cannot be decoded, or when irData is not exactly
        /// width × height × 2 bytes; for example, 320×240 needs 153600 bytes. New ignores this
        /// result, so after a failed load GetIRDataFrameForSingleFrame returns null.
        /// </summary>
        private bool Load(byte[] irData, byte[] frameHdr, byte[] vlData)
        {
            bool status = false;

            // see if there is a frame header image
            if (frameHdr != null)
            {
                // convert byte[] to StreamingHeader
                StreamingHeaderHandler.StreamingHeader fst;

                if (StreamingHeaderHandler.ByteArrayToHeader(frameHdr, out fst))
                {
                    this._irHeader = fst;
                }
                else
                {
                    return false;
                }

                EndianBinaryReader reader = new EndianBinaryReader(irData);
                reader.LittleEndian = true;

                if (_irHeader.irWidth * _irHeader.irHeight * 2 == irData.Length)
                {
                    this._pixels = reader.ReadUInt16Array(this._irHeader.irWidth, this._irHeader.irHeight);
                }
                else
                {
                    return false;
                }

                // well done!
                status = true;
            }

            return status;
        }

        /// <summary>
        /// Creates the frame on the first call that finds pixels and caches it. Later calls return
        /// that same instance, whatever frameIndex they pass.
        /// </summary>
        public IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex)
        {
            if ((this._dataFrame == null) && (this._pixels != null))
            {
                this._dataFrame = IRDataFrame_Streaming.New(frameIndex,
                this._irHeader.timestamp,
                this._irHeader, 
                this._pixels);
            }

            return this._dataFrame;
        }

        public StreamingHeaderHandler.StreamingHeader StreamingIRHeader { get { return this._irHeader; } }        
    }
}
