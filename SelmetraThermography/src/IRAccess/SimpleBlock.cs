/*
 * Parses the body of a Matroska SimpleBlock into track number, cluster-relative timecode, flags
 * and payload, in the same layout as Block with the keyframe bit added. MatroskaParser builds one
 * for each SimpleBlock element in a cluster, both to match it against a track and to hand its
 * payload back from getIRData. The parameterless constructor leaves every field at its default.
 */
using System;
using Selmetra.Thermography.IRAccess;
using Selmetra.Thermography.IRAccess.OAImageImplementation;

namespace Selmetra.Thermography.IRAccess
{
    internal class SimpleBlock
    {
        public SimpleBlock()
        {
        }

        public SimpleBlock(byte[] block)
        {
            this.parseSimpleBlock(block);
        }

        private void parseSimpleBlock(byte[] block)
        {
            // Needs at least the 4-byte header: one track-number byte, two timecode bytes and one
            // flags byte. Null or shorter input throws ArgumentException.
            if(block == null || block.Length < MatroskaBlockHeaderSize)
            {
                throw new ArgumentException("SimpleBlock data is shorter than the block header.");
            }
            byte mask = 0x80;
            // mask starts at 0x80 and is passed by reference to getVarIntSize; the bit it ends on
            // is cleared from the first byte, so if it stays at 0x80 a first byte of 0x82 gives
            // track 2.
            EBMLElement.getVarIntSize(block[0], ref mask);
            this.TrackNumber = block[0] & (byte)~mask;
            this.Timecode_ms = 0;
            // Bytes 1 and 2 are read as an unsigned big-endian timecode: 0x00, 0x28 gives 40.
            for(int i=1; i<3; i++)
            {
                this.Timecode_ms = (this.Timecode_ms << 8) + block[i];
            }
            // In the flags byte 0x80 marks a keyframe and 0x08 an invisible frame; a flags byte of
            // 0x88 sets both.
            this.KeyFrame = (block[3] & 0x80) > 0;
            this.Invisible = (block[3] & 0x08) > 0;
            // Bits 1 and 2 hold the lacing mode as in Lace; a flags byte of 0x02 gives 1.
            this.Lacing = (byte)((block[3] >> 1) & 0x3);
            // The payload is all bytes after the header and is copied whole, so a 4-byte input
            // yields an empty Data array.
            this._data = new byte[block.Length - MatroskaBlockHeaderSize];
            Array.Copy(block, MatroskaBlockHeaderSize, this.Data, 0, block.Length - MatroskaBlockHeaderSize);
        }

        private enum Lace  { NoLacing = 0, XiphLacing = 0x1, FixedSizeLacing = 0x2, EBMLLacing = 0x3}
        protected int _trackNumber;
        protected int _timecode_ms;
        protected bool _keyFrame;
        protected bool _invisible;
        protected byte _lacing;
        protected byte[] _data;
        private const int MatroskaBlockHeaderSize = 4;
        public int TrackNumber { get { return (_trackNumber); } set { _trackNumber = value; } }
        public int Timecode_ms { get { return(_timecode_ms); } set { _timecode_ms = value; } }
        public bool KeyFrame { get { return(_keyFrame); } set { _keyFrame = value; } }
        public bool Invisible { get { return(_invisible); } set { _invisible = value; } }
        public byte Lacing { get { return(_lacing); } set { _lacing = value; } }
        public byte[] Data { get { return(_data); } set { _data = value; } }
    }  // End of class SimpleBlock
}
