/*
 * Decodes one frame of 16-bit samples from a buffer that starts with a 4-byte header; for
 * compressed frames, a table of 6-byte Huffman code entries and then the bit stream follow.
 * decodeHuffmanEncodedData reads the header and either copies the payload out unchanged or builds
 * a 65536-slot lookup from the table. In the compressed case it decodes width*(height+1) residual
 * samples with decodeData2 and rebuilds pixels either by adding the previous frame or by a running
 * sum. The lookup, residual and pixel buffers belong to the instance and every call reuses them,
 * so one decoder handles one frame at a time.
 */
using System;
using System.IO;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    public class HuffmanDecoder
    {
        /// <summary>
        /// These values match the header's FrameType byte: FrameDelta residuals are added to the
        /// previous frame, FrameIndex residuals are summed along the frame, and Uncompressed
        /// carries raw bytes.
        /// </summary>
        public enum VideoFrameTypes
        {
            FrameDelta = 0,
            FrameIndex = 1,
            Uncompressed = 2,
        };

        private int _codeLookupTableSize;
        private long _errorSizeSamples;
        private SelmetraCodeTableEntry[] _codeTableLookup;
        private ushort[] _errorFrame;
        private ushort[] _rawData;

        private int _frameWidth;
        private int _frameHeight;

        public HuffmanDecoder(int frameWidth, int frameHeight)
        {
            _frameWidth = frameWidth;
            _frameHeight = frameHeight;

            // There is one slot per possible 16-bit code value, so any code up to 16 bits can be
            // looked up directly by its bits.
            _codeLookupTableSize = 1 << 16;

            // This is one row more than the frame height; e.g. 320x240 gives 320*241 = 77120
            // samples, and every compressed frame decodes exactly this many.
            _errorSizeSamples = _frameWidth * (1 + _frameHeight);
            _codeTableLookup = new SelmetraCodeTableEntry[_codeLookupTableSize];
            _errorFrame = new ushort[_errorSizeSamples];
            _rawData = new ushort[_errorSizeSamples];
        }

        /// <summary>
        /// outputData carries the previous frame in and the decoded frame out. For FrameDelta it
        /// must be non-null with at least width*(height+1) samples, because prev stays null
        /// otherwise. A header that fails validation returns without touching outputData.
        /// </summary>
        public void decodeHuffmanEncodedData(byte[] inputData, ref byte[] outputData)
        {
            ushort[] prev = null;
            if (null != outputData)
            {
                // Buffer.BlockCopy copies raw bytes, so each pair of bytes becomes one ushort in
                // machine byte order.
                prev = new ushort[outputData.Length / 2];
                Buffer.BlockCopy(outputData, 0, prev, 0, outputData.Length);
            }
            using (MemoryStream memStream = new MemoryStream(inputData))
            {
                using (BinaryReader reader = new BinaryReader(memStream))
                {
                    // For an empty input the reader returns an all-zero header, which passes the
                    // checks below as a FrameDelta with no code table.
                    SelmetraHuffHeader hhdr = SelmetraHuffHeader.readSelmetraHuffHeader(reader, 0);
                    if (hhdr == null ||
                        (hhdr.FrameType != (byte)VideoFrameTypes.FrameDelta && hhdr.FrameType != (byte)VideoFrameTypes.FrameIndex
                                                                            && hhdr.FrameType != (byte)VideoFrameTypes.Uncompressed )
                        ||
                        (hhdr.SingletonEntryPresent != 0 && hhdr.SingletonEntryPresent != 1) ||
                        hhdr.CodeTableLength < 0
                        
                        )
                        return;


                    switch (hhdr.FrameType)
                    {
                        case (byte)VideoFrameTypes.Uncompressed:
                            {

                                // Shift  4 bytes
                                reader.BaseStream.Seek(4, SeekOrigin.Begin);
                                // This replaces outputData with a new array holding every byte
                                // after the 4-byte header, so the caller's buffer is not reused in
                                // this case.
                                outputData = reader.ReadBytes(inputData.Length - 4);
                                  
                            }
                            break;

                        case (byte)VideoFrameTypes.FrameDelta:
                        case (byte)VideoFrameTypes.FrameIndex:
                            {
                                if ((reader.BaseStream.Length - reader.BaseStream.Position) < (hhdr.CodeTableLength * 2))
                                {
                                    throw new Exception("Unknown Frame Type");
                                }

                                // The reader sits just after the 4-byte header here, and
                                // buildCodeTableLookup reads its entries from this current
                                // position rather than from the position argument it is given.
                                long starthuff_tab_pos = reader.BaseStream.Position;
                                ushort minCodeLength = 0, maxCodeLength = 0;
                                buildCodeTableLookup(reader, starthuff_tab_pos,
                                    hhdr.CodeTableLength, ref _codeTableLookup, ref minCodeLength, ref maxCodeLength);

                                SelmetraCodeTableEntry singletonPrefix = null;
                                if (hhdr.SingletonEntryPresent == 1)
                                {
                                    // When present, the escape prefix is the table's last 6-byte
                                    // entry; e.g. 10 entries starting at offset 4 put it at 4 +
                                    // 6*9 = 58.
                                    long prefixPos = starthuff_tab_pos + 6 * (hhdr.CodeTableLength - 1);
                                    singletonPrefix = SelmetraCodeTableEntry.readSelmetraCodeTableEntry(reader, prefixPos);
                                }
                                // The bit stream starts right after the table, at 4 + 6*10 = 64
                                // for the same 10-entry table.
                                long startdata_pos = starthuff_tab_pos + 6 * hhdr.CodeTableLength;

                                decodeData2(reader, startdata_pos, ref _errorFrame, _errorSizeSamples,
                                  starthuff_tab_pos, _codeTableLookup, minCodeLength, maxCodeLength, singletonPrefix);


                                if (_errorFrame != null && _errorFrame.Length > 0)
                                {
                                    if (hhdr.FrameType == (byte)VideoFrameTypes.FrameDelta)
                                    {
                                        unpredict(prev, _errorFrame, _rawData, (int)_errorSizeSamples);
                                    }
                                    else
                                    {
                                        auto_unpredict(_errorFrame, _rawData, (int)_errorSizeSamples);
                                    }
                                }

                                // Copy _rawData to outputData;
                                prev = _rawData;
                                // A null outputData gets a fresh buffer sized to the whole sample
                                // array. A supplied buffer is reused and must be no larger than
                                // that array, because BlockCopy copies outputData.Length bytes
                                // from _rawData.
                                if (null == outputData)
                                {
                                    outputData = new byte[_rawData.Length * 2];
                                }
                                Buffer.BlockCopy(_rawData, 0, outputData, 0, outputData.Length);
                            }
                            break;
                        default:
                            throw new Exception("Unknown Frame Type");

                    }
                }
            }
        }

        /// <summary>
        /// Clears all 65536 slots, then places each table entry at the index equal to its code and
        /// records the shortest and longest code lengths seen. A later entry with the same code
        /// overwrites the earlier one. With zero entries, minCodeLength stays 0xFFFF and
        /// maxCodeLength stays 0, so decodeData2 tries no lengths and writes no samples.
        /// </summary>
        void buildCodeTableLookup(BinaryReader reader, long codeTableFilePosition, ushort codeTableSize,
            ref SelmetraCodeTableEntry[] codeTableLookup, ref ushort minCodeLength, ref ushort maxCodeLength)
        {
            minCodeLength = 0xFFFF;
            maxCodeLength = 0;

            SelmetraCodeTableEntry entry = null;

            for (int ii = 0; ii < _codeLookupTableSize; ii++)
            {
                // Slots are created on first use and then reused across frames; a Code of 0xFFFF
                // marks a slot as empty for decodeData2.
                if (null == codeTableLookup[ii])
                {
                    codeTableLookup[ii] = new SelmetraCodeTableEntry();
                }
                if (0xFFFF != codeTableLookup[ii].Code)
                {
                    codeTableLookup[ii].Code = 0xFFFF;
                    codeTableLookup[ii].CodeLength = 0;
                    codeTableLookup[ii].Symbol = 0;
                }
            }

            for (ushort ii = 0; ii < codeTableSize; ii++)
            {
                // Reads the next 6 bytes at the stream's current position, so entries must be
                // consecutive and nothing may move the reader between them.
                entry = SelmetraCodeTableEntry.readSelmetraCodeTableEntry(reader, reader.BaseStream.Position);
                codeTableLookup[entry.Code] = entry;

                if (entry.CodeLength > maxCodeLength)
                {
                    maxCodeLength = entry.CodeLength;
                }

                if (entry.CodeLength < minCodeLength)
                {
                    minCodeLength = entry.CodeLength;
                }
            }
        }


        /// <summary>
        /// Decodes err_msg_size_samples symbols like decodeData2, but here the lookup maps a code
        /// to the index of its table entry, which is re-read from the stream at
        /// codeTableFilePosition + 6*index on each match. It refills 16 bits whenever fewer than
        /// maxCodeLength bits are buffered, counting words down in dataSizeSamples, and throws when
        /// no code length matches. singletonPrefix is dereferenced without a null check, so it must
        /// be non-null.
        /// </summary>
        private bool decodeData(BinaryReader reader, long dataFilePosition, long dataSizeSamples, ref ushort[] err_msg,
            long err_msg_size_samples, long codeTableFilePosition, ushort[] codeTableLookup, ushort minCodeLength,
            ushort maxCodeLength, SelmetraCodeTableEntry singletonPrefix)
        {
            uint codedData = 0;
            int numCodedBits = 0;
            long irFilePosition = dataFilePosition;
            ushort incData = 0;

            for (long ii = 0; ii < err_msg_size_samples; ii++)
            {
                if (maxCodeLength > numCodedBits)
                {
                    // If the word budget runs out while bits are still buffered, maxCodeLength
                    // shrinks to the buffered count so the last codes can still match; with no
                    // bits left, decoding stops with an exception.
                    if (dataSizeSamples-- <= 0)
                    {
                        if (numCodedBits > 0)
                        {
                            maxCodeLength = (ushort)numCodedBits;
                        }
                        else
                        {
                            throw new Exception(
                                string.Format("Unexpected end of message after decoding {0}/{1} samples.",
                                 ii, err_msg_size_samples));
                        }
                    }
                    // A failed read is swallowed, and incData keeps its previous word, which is
                    // still merged into the buffer.
                    try
                    {
                        reader.BaseStream.Seek(irFilePosition, SeekOrigin.Begin);
                        incData = reader.ReadUInt16();
                    }
                    catch
                    {
                    }
                    codedData |= ((uint)incData) << numCodedBits;
                    numCodedBits += 16;
                    irFilePosition = reader.BaseStream.Position;
                }

                int ll = minCodeLength;
                for (; ll <= maxCodeLength; ll++)
                {
                    ushort mask = (ushort)~(-1 << ll);
                    ushort tmpint = (ushort)(codedData & mask);
                    ushort tableLookupIdx = codeTableLookup[tmpint];

                    if (tableLookupIdx != 0xFFFF)
                    {
                        long entryPosition = codeTableFilePosition + 6 * tableLookupIdx;
                        SelmetraCodeTableEntry entry = SelmetraCodeTableEntry.readSelmetraCodeTableEntry(reader, entryPosition);

                        if (entry.CodeLength == ll)
                        {
                            if (entry.Code == singletonPrefix.Code
                                && entry.CodeLength == singletonPrefix.CodeLength
                                && entry.Symbol == singletonPrefix.Symbol)
                            {
                                codedData >>= ll;
                                numCodedBits -= ll;

                                if (numCodedBits < 16)
                                {
                                    if (dataSizeSamples-- <= 0)
                                    {
                                        throw new Exception(string.Format(
                                            "Unexpected end of message after decoding {0}/{1} samples (num_coded_bits={2})",
                                            ii, err_msg_size_samples, numCodedBits));
                                    }
                                    try
                                    {
                                        reader.BaseStream.Seek(irFilePosition, SeekOrigin.Begin);
                                        incData = reader.ReadUInt16();
                                    }
                                    catch
                                    {
                                    }
                                    codedData |= ((uint)incData) << numCodedBits;
                                    numCodedBits += 16;
                                    irFilePosition = reader.BaseStream.Position;
                                }

                                err_msg[ii] = (ushort)(codedData & 0xffff);
                                codedData >>= 16;
                                numCodedBits -= 16;
                            }
                            else
                            {
                                err_msg[ii] = entry.Symbol;
                                codedData >>= ll;
                                numCodedBits -= ll;
                            }
                            break;
                        }
                    }
                }

                // ll passes maxCodeLength only when the loop finished without a break, meaning no
                // entry of any length matched the buffered bits.
                if (ll > maxCodeLength)
                {
                    throw new Exception(
                        string.Format("Code 0x{0} not found after decoding {1}/{2} samples",
                            codedData, ii, err_msg_size_samples));
                }
            }

            return true;
        }

        /// <summary>
        /// Decodes err_msg_size_samples residuals from the bit stream at irDataFilePosition. For
        /// each sample it tries code lengths from shortest to longest and takes the first lookup
        /// slot whose entry has exactly that length. Bits are loaded 16 at a time, only when the
        /// current length needs more than are buffered, and any read failure, including running off
        /// the end, is rethrown with its message. A sample for which no length matches is left as
        /// it was, and decoding moves to the next one.
        /// </summary>
        private bool decodeData2(BinaryReader reader, long irDataFilePosition, ref ushort[] err_msg, long err_msg_size_samples,
            long codeTableFilePosition, SelmetraCodeTableEntry[] codeTableLookup, ushort minCodeLength, ushort maxCodeLength,
            SelmetraCodeTableEntry singletonPrefix)
        {
            ushort incData = 0;
            uint codedData = 0;
            int numCodedBits = 0;
            long irFilePosition = irDataFilePosition;

            for (long ii = 0; ii < err_msg_size_samples; ii++)
            {
                for (int ll = minCodeLength; ll <= maxCodeLength; ll++)
                {

                    if (ll > numCodedBits)
                    {
                        try
                        {
                            reader.BaseStream.Seek(irFilePosition, SeekOrigin.Begin);

                            incData = reader.ReadUInt16();
                            irFilePosition = reader.BaseStream.Position;
                            // New words go above the bits already buffered, and codes are taken
                            // from the low end, so stream bits are consumed in the order they were
                            // read. With codes of at most 16 bits, the buffer never holds more
                            // than 31 bits.
                            codedData |= ((uint)incData) << numCodedBits;
                            numCodedBits += 16;
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(string.Format(
                                "Error reading IR data while performing the Huffman decoding of the IR data. Exception message: {0}", ex.Message));
                        }
                    }

                    // Keeps the low ll bits: for ll = 5, ~(-1 << 5) is 0x1F, so buffered bits
                    // ...10110110 look up slot 0x16.
                    ushort mask = (ushort)~(-1 << ll);
                    ushort tmpint = (ushort)(codedData & mask);

                    // if is not 0xFFFF
                    if (codeTableLookup[tmpint].Code != 0xFFFF)
                    {
                        SelmetraCodeTableEntry entry = codeTableLookup[tmpint];
                        // A slot only matches if the entry's own length equals ll. For example, a
                        // 5-bit code 00010 lives in slot 2, which ll = 3 also reaches through bits
                        // 010; the length check rejects it there.
                        if (entry.CodeLength == ll)
                        {

                            // The escape prefix means the next 16 bits are a literal sample: drop
                            // the prefix, refill if fewer than 16 bits remain, and take the low 16
                            // bits whole.
                            if (null != singletonPrefix &&
                                entry.Code == singletonPrefix.Code
                                && entry.CodeLength == singletonPrefix.CodeLength
                                && entry.Symbol == singletonPrefix.Symbol)
                            {
                                codedData >>= ll;
                                numCodedBits -= ll;

                                if (numCodedBits < 16)
                                {
                                    try
                                    {
                                        reader.BaseStream.Seek(irFilePosition, SeekOrigin.Begin);

                                        incData = reader.ReadUInt16();
                                        irFilePosition = reader.BaseStream.Position;
                                        codedData |= ((uint)incData) << numCodedBits;
                                        numCodedBits += 16;
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new Exception(string.Format(
                                      "Error reading IR data while performing the Huffman decoding of the IR data. Exception message: {0}", ex.Message));
                                    }
                                }

                                err_msg[ii] = (ushort)((int)codedData & 0xffff);
                                codedData >>= 16;
                                numCodedBits -= 16;
                            }
                            else
                            {

                                err_msg[ii] = entry.Symbol;
                                codedData >>= ll;
                                numCodedBits -= ll;
                            }
                            break;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Adds each residual to the matching sample of the previous frame with 16-bit wraparound,
        /// e.g. 1000 + 65535 gives 999. prev must hold at least image_size_samples values.
        /// </summary>
        private void unpredict(ushort[] prev, ushort[] err, ushort[] outbuf, int image_size_samples)
        {
            ushort[] pimage = prev;
            int offset = 0;
            for (int ii = 0; ii < image_size_samples; ii++)
            {
                outbuf[offset] = (ushort)(err[offset] + pimage[offset]);
                offset++;
            }

        }

        /// <summary>
        /// Rebuilds samples as a running sum of residuals modulo 65536, e.g. residuals 100, 5,
        /// 65534 give 100, 105, 103.
        /// </summary>
        private void auto_unpredict(ushort[] err, ushort[] outbuf, int image_size_samples)
        {
            int pix;
            ushort val = 0;
            for (pix = 0; pix < image_size_samples; pix++)
            {
                val += err[pix];
                outbuf[pix] = val;
            }
        }
    }

    /// <summary>
    /// Reads the 4-byte frame header at a given offset: a frame type byte, an escape flag byte and
    /// a little-endian 16-bit table length. An offset past the end or a failed read leaves the
    /// remaining fields at zero, and a header object is returned in every case.
    /// </summary>
    public class SelmetraHuffHeader
    {
        public byte FrameType { get; set; }
        public byte SingletonEntryPresent { get; set; }
        public UInt16 CodeTableLength { get; set; }

        public static SelmetraHuffHeader readSelmetraHuffHeader(BinaryReader reader, long position)
        {
            SelmetraHuffHeader entry = new SelmetraHuffHeader();
            if (position < reader.BaseStream.Length)
            {
                try
                {
                    reader.BaseStream.Seek(position, System.IO.SeekOrigin.Begin);
                    entry.FrameType = reader.ReadByte();
                    entry.SingletonEntryPresent = reader.ReadByte();
                    entry.CodeTableLength = reader.ReadUInt16();
                }
                catch
                {
                }
            }
            return entry;
        }

    }

    /// <summary>
    /// Reads one 6-byte table entry made of three little-endian 16-bit fields: code bits, code
    /// length and decoded symbol. As with the header, a read past the end leaves zeros instead of
    /// throwing.
    /// </summary>
    public class SelmetraCodeTableEntry
    {
        public UInt16 Code { get; set; }
        public UInt16 CodeLength { get; set; }
        public UInt16 Symbol { get; set; }

        public static SelmetraCodeTableEntry readSelmetraCodeTableEntry(BinaryReader reader, long position)
        {
            SelmetraCodeTableEntry entry = new SelmetraCodeTableEntry();
            if (position < reader.BaseStream.Length)
            {
                try
                {
                    reader.BaseStream.Seek(position, System.IO.SeekOrigin.Begin);
                    entry.Code = reader.ReadUInt16();
                    entry.CodeLength = reader.ReadUInt16();
                    entry.Symbol = reader.ReadUInt16();
                }
                catch
                {
                }
            }
            return entry;

        }

    }


}
