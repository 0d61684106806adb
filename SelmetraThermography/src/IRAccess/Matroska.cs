/*
 * Holds the EBML and Matroska element IDs the writer emits, grouped by the part of the file each
 * belongs to. Each ID keeps its length marker, so the first set bit of the leading byte gives the
 * byte count: 0xEC (1110 1100) is one byte, 0x4286 (0100 0010) two, 0x2AD7B1 (0010 1010) three,
 * and 0x1A45DFA3 (0001 1010) four. The constants are meant to be written out as they stand, not
 * re-encoded.
 */
namespace Selmetra.Thermography.IRAccess
{
    /// <summary>
    /// Matroska constants used by the writer.
    /// </summary>
    public static class Matroska
    {
        /// <summary>
        /// Element IDs, marker bits kept, as they are written to the file.
        /// </summary>
        public static class IDNumbers
        {
            // EBML header
            public const int EBML = 0x1A45DFA3;
            /// <summary>
            /// The 0x42 lead byte marks these as two-byte IDs that belong inside the EBML header
            /// element.
            /// </summary>
            public const int EBMLVersion = 0x4286;
            public const int EBMLReadVersion = 0x42F7;
            public const int EBMLMaxIDLength = 0x42F2;
            public const int EBMLMaxSizeLength = 0x42F3;
            public const int EBMLDocType = 0x4282;
            public const int EBMLDocTypeVersion = 0x4287;
            public const int EBMLDocTypeReadVersion = 0x4285;

            // Segment and meta seek
            public const int Segment = 0x18538067;
            /// <summary>
            /// Four-byte IDs such as this one lead with 0x1x, so they always stay below 0x20000000
            /// and fit a positive int.
            /// </summary>
            public const int SeekHead = 0x114D9B74;
            public const int Seek = 0x4DBB;
            public const int SeekID = 0x53AB;
            public const int SeekPosition = 0x53AC;
            /// <summary>
            /// Void is a single byte, marked by the top bit 0x80.
            /// </summary>
            public const int Void = 0xEC;

            // Segment information
            public const int Info = 0x1549A966;
            /// <summary>
            /// A three-byte ID: its lead byte 0x2A begins with the bits 001.
            /// </summary>
            public const int TimecodeScale = 0x2AD7B1;
            public const int MuxingApp = 0x4D80;
            public const int WritingApp = 0x5741;
            public const int SegmentUID = 0x73A4;
            public const int Duration = 0x4489;

            // Tracks
            public const int Tracks = 0x1654AE6B;
            /// <summary>
            /// TrackEntry and most fields inside it are one-byte IDs, with the top bit set.
            /// </summary>
            public const int TrackEntry = 0xAE;
            public const int TrackNumber = 0xD7;
            public const int TrackUID = 0x73C5;
            public const int TrackType = 0x83;
            public const int DefaultDuration = 0x23E383;
            public const int Language = 0x22B59C;
            public const int CodecID = 0x86;
            public const int VideoSettings = 0xE0;
            public const int PixelWidth = 0xB0;
            public const int PixelHeight = 0xBA;

            // Tags
            public const int Tags = 0x1254C367;
            public const int Tag = 0x7373;
            public const int Targets = 0x63C0;
            public const int SimpleTag = 0x67C8;
            public const int TagName = 0x45A3;
            public const int TagString = 0x4487;

            // Clusters
            public const int Cluster = 0x1F43B675;
            /// <summary>
            /// TimeCode and SimpleBlock are the one-byte children of a Cluster.
            /// </summary>
            public const int TimeCode = 0xE7;
            public const int SimpleBlock = 0xA3;

            // Cues
            public const int Cues = 0x1C53BB6B;
            /// <summary>
            /// The cue IDs are all one byte except the four-byte Cues parent.
            /// </summary>
            public const int CuePoint = 0xBB;
            public const int CueTime = 0xB3;
            public const int CueTrackPositions = 0xB7;
            public const int CueTrack = 0xF7;
            public const int CueClusterPosition = 0xF1;

            // Attachments
            public const int Attachments = 0x1941A469;
            /// <summary>
            /// The attachment fields are all two-byte IDs.
            /// </summary>
            public const int AttachedFile = 0x61A7;
            public const int AttachedFileName = 0x466E;
            public const int AttachedFileMimeType = 0x4660;
            public const int AttachedFileData = 0x465C;
            public const int AttachedFileUID = 0x46AE;
            public const int AttachedFileDescription = 0x467E;
        }
    }
}
