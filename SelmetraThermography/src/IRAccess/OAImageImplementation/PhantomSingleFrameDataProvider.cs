using System;
using System.Runtime.InteropServices;
using Selmetra.Thermography.IRAccess.Phantom;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Gives the IR frame held in one Phantom movie frame: the camera's IR data header marshalled
    /// as VC_IRB_IRDATA_HEADER_v2 (1452 bytes), followed by width * height 16-bit little-endian
    /// counts, as the live view and the IRB import record them.
    /// </summary>
    public class PhantomSingleFrameDataProvider : SingleFrameDataProvider
    {
        private static readonly int _headerSize = Marshal.SizeOf(typeof(PhantomWrapper.VC_IRB_IRDATA_HEADER_v2));

        private PhantomWrapper.VC_IRB_IRDATA_HEADER _irHeader = null;
        private byte[] _pixelDataInBytes = null;
        private IRDataFrame_Phantom _dataFrame = null;

        /// <summary>
        /// Reads the header and the counts of irData. The visible data is accepted but not read.
        /// When irData is not a header followed by exactly its width * height counts, the provider
        /// gives no frame.
        /// </summary>
        public static PhantomSingleFrameDataProvider New(byte[] irData, byte[] vlData)
        {
            PhantomSingleFrameDataProvider provider = new PhantomSingleFrameDataProvider();
            provider.Load(irData);
            return provider;
        }

        private PhantomSingleFrameDataProvider()
        {
        }

        private bool Load(byte[] irData)
        {
            if (irData == null || irData.Length <= _headerSize)
            {
                return false;
            }

            IntPtr headerBuffer;
            PhantomWrapper.GetDataBuffer(_headerSize, out headerBuffer);
            Marshal.Copy(irData, 0, headerBuffer, _headerSize);
            PhantomWrapper.VC_IRB_IRDATA_HEADER header = PhantomWrapper.ConvertBufferToObject(ref headerBuffer, typeof(PhantomWrapper.VC_IRB_IRDATA_HEADER_v2), true) as PhantomWrapper.VC_IRB_IRDATA_HEADER;

            if (header == null || irData.Length - _headerSize != header.ImgWidth * header.ImgHeight * sizeof(ushort))
            {
                return false;
            }

            _irHeader = header;
            _pixelDataInBytes = new byte[irData.Length - _headerSize];
            Buffer.BlockCopy(irData, _headerSize, _pixelDataInBytes, 0, _pixelDataInBytes.Length);
            return true;
        }

        /// <summary>
        /// The frame, built on the first call with the index given then and returned by every
        /// later call; null when loading failed.
        /// </summary>
        public IRDataFrame GetIRDataFrameForSingleFrame(int frameIndex)
        {
            if (_dataFrame == null && _pixelDataInBytes != null)
            {
                _dataFrame = IRDataFrame_Phantom.New();
                _dataFrame.FrameIndex = frameIndex;
                _dataFrame.IrbIRHeader = _irHeader;
                _dataFrame.PixelDataInBytes = _pixelDataInBytes;
            }

            return _dataFrame;
        }
    }
}
