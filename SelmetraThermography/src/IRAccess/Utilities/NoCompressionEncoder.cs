using System;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// Stores a frame as it is, behind the <see cref="CompressionAlgorithm.NoCompression"/> byte
    /// that the IS3 reader strips.
    /// </summary>
    public class NoCompressionEncoder
    {
        /// <summary>
        /// Returns the algorithm byte 3 followed by the input bytes.
        /// </summary>
        public static byte[] EncodeData(byte[] inputData)
        {
            byte[] outData = new byte[inputData.Length + 1];
            outData[0] = (byte)CompressionAlgorithm.NoCompression;
            Buffer.BlockCopy(inputData, 0, outData, 1, inputData.Length);
            return outData;
        }
    }
}
