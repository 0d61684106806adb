using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using ProtoBuf;

namespace Selmetra.Thermography.IRAccess
{
    public class MatroskaWriter
    {
        //  ElementPositions  - these are the positions within the file for the element ID, element size, and element data
        public class ElementPositions
        {
            public Int64 ID_Position { get; set; }
            public Int64 Size_Position { get; set; }
            public Int64 Data_Position { get; set; }

            public Int64 ID_Length { get; set; }
            public Int64 Size_Length { get; set; }
            public Int64 Data_Length { get; set; }

            public ElementPositions()
            {
                this.ID_Position = -1;
                this.Size_Position = -1;
                this.Data_Position = -1;

                this.ID_Length = -1;
                this.Size_Length = -1;
                this.Data_Length = -1;
            }
        }

        //  Cluster
        public class Cluster
        {
            public DateTime ClusterDateTime { get; private set; }
            public int TimeCode { get; private set; }
            public List<SimpleBlockInfo> SimpleBlocks { get; private set; }
            /// <summary>
            /// Milliseconds a cluster may span before a new one starts. It is static and writable,
            /// so changing it affects every writer instance.
            /// </summary>
            public static int ClusterFrequency = 50;

            //  Constructor
            public Cluster(DateTime movieStartDateTime, DateTime clusterDateTime)
            {
                this.ClusterDateTime = clusterDateTime;
                TimeSpan diffTimeSpan = clusterDateTime - movieStartDateTime;
                // Rounded to whole ms, matching TimecodeScale 1,000,000. For example, 1234.6 ms
                // becomes 1235.
                this.TimeCode = (int)Math.Round(diffTimeSpan.TotalMilliseconds);
                this.SimpleBlocks = new List<SimpleBlockInfo>();
            }
        }

        //  SimpleBlockInfo
        public class SimpleBlockInfo
        {
            public int TrackNumber { get; private set; }
            public int Timecode_ms { get; private set; }
            public bool KeyFrame { get; private set; }
            public byte[] Data { get; private set; }

            public SimpleBlockInfo(int trackNr, int timecode, bool keyFrame, byte[] data)
            {
                TrackNumber = trackNr;
                Timecode_ms = timecode;
                KeyFrame = keyFrame;
                Data = data;
            }
        }

        //  Cue info to refer to an individual video frame/key frame
        public class Cues
        {
            //  this is how many milliseconds to wait before writing out another video cue point,
            //      this is the cue granularity at which forward and rewind 
            const int CuePointFrequency = 100;
            public int[] CueClusterPositions { get; set; }
            private DateTime LastUpdateTime { get; set; }
            public List<CuePoint> CuePoints { get; set; }

            //  Constructor
            public Cues()
            {
                this.CuePoints = new List<CuePoint>();
                this.CueClusterPositions = new int[3];
                this.LastUpdateTime = DateTime.MinValue;
            }

            public void MakeCueEntry(DateTime currentDateTime, DateTime movieStartDateTime)
            {
                TimeSpan diffTime = currentDateTime - this.LastUpdateTime;
                // The first call always creates a cue point. After that, one is made only when
                // more than CuePointFrequency (100 ms) has passed since the last one, so cues are
                // at least about 100 ms apart.
                if ((this.LastUpdateTime == DateTime.MinValue) || (diffTime.TotalMilliseconds > CuePointFrequency))
                {
                    CreateCuePoint(currentDateTime, movieStartDateTime);
                    this.LastUpdateTime = currentDateTime;
                }
            }

            public void CreateCuePoint(DateTime currentDateTime, DateTime movieStartDateTime)
            {
                TimeSpan diffTime = currentDateTime - movieStartDateTime;
                // The cast truncates rather than rounds, while cluster timecodes are rounded. A
                // cue time can therefore sit up to 1 ms below the matching cluster time.
                CuePoint newCuePoint = new CuePoint((int)diffTime.TotalMilliseconds);

                // A track whose position is still 0 gets no CueTrackPositions. Position 0 is the
                // segment start, which never holds a cluster, because the SeekHead is written
                // there.
                for (int indx = 0; indx < NumberOfTracks; indx++)
                {
                    if (this.CueClusterPositions[indx] > 0)
                    {
                        CueTrackPositions cueTrackPosition = new CueTrackPositions(indx + 1, this.CueClusterPositions[indx]);
                        newCuePoint.CueTrackPositions.Add(cueTrackPosition);
                    }
                }

                // A cue point with no tracks is dropped, since CuePoint requires at least one
                // CueTrackPositions.
                if (newCuePoint.CueTrackPositions.Count > 0)
                    this.CuePoints.Add(newCuePoint);
            }
        }

        //  CuePoint
        public class CuePoint
        {
            public int CueTime { get; set; }
            public List<CueTrackPositions> CueTrackPositions { get; set; }

            public CuePoint(int cuePointTime)
            {
                this.CueTime = cuePointTime;
                this.CueTrackPositions = new List<CueTrackPositions>();
            }
        }

        //  CueTrackPositions
        public class CueTrackPositions
        {
            public int CueTrack { get; set; }
            public int ClusterPosition { get; set; }

            public CueTrackPositions(int trackNr, int clusterPosition)
            {
                this.CueTrack = trackNr;
                this.ClusterPosition = clusterPosition;
            }
        }

        //  Track information
        const int NumberOfTracks = 3;
        public enum TrackTypeEnum { Video = 1, Audio = 2 };

        public class VisualLightTrackSettings
        {
            public int TrackNumber { get; private set; }
            public int TrackUID { get; private set; }
            public TrackTypeEnum TrackType { get; private set; }
            public string CodecID { get; private set; }
            public long DefaultDuration { get; private set; }
            public int PixelWidth { get; private set; }
            public int PixelHeight { get; private set; }

            public VisualLightTrackSettings(int trackNumber, int trackUID, TrackTypeEnum trackType, string codecID, long defaultDuration, int pixelWidth, int pixelHeight)
            {
                this.TrackNumber = trackNumber;
                this.TrackUID = trackUID;
                this.TrackType = trackType;
                this.CodecID = codecID;
                this.DefaultDuration = defaultDuration;
                this.PixelWidth = pixelWidth;
                this.PixelHeight = pixelHeight;
            }
        }

        public class IRTrackSettings
        {
            public int TrackNumber { get; private set; }
            public int TrackUID { get; private set; }
            public TrackTypeEnum TrackType { get; private set; }
            public string CodecID { get; private set; }
            public long DefaultDuration { get; private set; }
            public int PixelWidth { get; private set; }
            public int PixelHeight { get; private set; }

            public IRTrackSettings(int trackNumber, int trackUID, TrackTypeEnum trackType, string codecID, long defaultDuration, int pixelWidth, int pixelHeight)
            {
                this.TrackNumber = trackNumber;
                this.TrackUID = trackUID;
                this.TrackType = trackType;
                this.CodecID = codecID;
                this.DefaultDuration = defaultDuration;
                this.PixelWidth = pixelWidth;
                this.PixelHeight = pixelHeight;
            }
        }

        public class AudioTrackSettings
        {
            public int TrackNumber { get; private set; }
            public int TrackUID { get; private set; }
            public TrackTypeEnum TrackType { get; private set; }
            public string CodecID { get; private set; }
            public int Channels { get; private set; }
            public double SamplingFrequency { get; private set; }
            public int BitDepth { get; private set; }

            public AudioTrackSettings(int trackNumber, int trackUID, TrackTypeEnum trackType, string codecID, int channels, double samplingFrequency, int bitDepth)
            {
                this.TrackNumber = trackNumber;
                this.TrackUID = trackUID;
                this.TrackType = trackType;
                this.CodecID = codecID;
                this.Channels = channels;
                this.SamplingFrequency = samplingFrequency;
                this.BitDepth = bitDepth;
            }
        }

        public enum DataType { Video, IR, Audio }

        //  start of Matroska file capture code

        #region Public List to hold Frame Map (FRAME_MAP_ENTRY_RECORD) entries

        public List<FRAME_MAP_ENTRY_RECORD> FrameMapEntriesList { get { return _frameMapEntriesList; } }

        #endregion

        #region Private Data Members

        private UTF8Encoding _encoding = new UTF8Encoding();

        private string _fileName = string.Empty;
        private bool _attachmentsSupported = false;
        private BinaryWriter _binaryWriter = null;

        private VisualLightTrackSettings _visualLightTrackSettings = null;
        private IRTrackSettings _irTrackSettings = null;
        private AudioTrackSettings _audioTrackSettings = null;

        private DateTime _movieStartTime = DateTime.MinValue;

        private int _frameNumber = 0;
        private List<FRAME_MAP_ENTRY_RECORD> _frameMapEntriesList = null;

        private ElementPositions _segment_Offsets = null;

        private ElementPositions _seek_SeekPosition_Info_Offsets = null;
        private ElementPositions _seek_SeekPosition_Tracks_Offsets = null;
        private ElementPositions _seek_SeekPosition_Tags_Offsets = null;
        private ElementPositions _seek_SeekPosition_Cues_Offsets = null;
        private ElementPositions _seek_SeekPosition_Attachments_Offsets = null;

        private ElementPositions _info_Duration_Offsets = null;

        private Cluster _cluster = null;
        private Cues _cues = null;

        #endregion

        #region Constructor(s)

        //  constructor
        public MatroskaWriter()
        {
        }
        #endregion

        //  initialize
        private void initialize()
        {
            this._encoding = new System.Text.UTF8Encoding();

            this._fileName = string.Empty;
            this._attachmentsSupported = false;
            this._binaryWriter = null;

            this._visualLightTrackSettings = null;
            this._irTrackSettings = null;
            this._audioTrackSettings = null;

            this._segment_Offsets = new ElementPositions();

            this._seek_SeekPosition_Info_Offsets = new ElementPositions();
            this._seek_SeekPosition_Tracks_Offsets = new ElementPositions();
            this._seek_SeekPosition_Tags_Offsets = new ElementPositions();
            this._seek_SeekPosition_Cues_Offsets = new ElementPositions();
            this._seek_SeekPosition_Attachments_Offsets = new ElementPositions();

            this._info_Duration_Offsets = new ElementPositions();

            this._movieStartTime = DateTime.MinValue;

            this._cluster = null;
            this._cues = new Cues();
            this._frameMapEntriesList = new List<FRAME_MAP_ENTRY_RECORD>();
            this._frameNumber = 0;
        }

        //  OpenMatroskaFile
        public void OpenMatroskaFile(string fileName, VisualLightTrackSettings visualLightTrackSettings, IRTrackSettings irTrackSettings, AudioTrackSettings audioTrackSettings, bool attachmentsSupported)
        {
            //  return if already open
            if (this._binaryWriter != null)
                return;

            //  initialize
            this.initialize();

            this._fileName = fileName;
            this._visualLightTrackSettings = visualLightTrackSettings;
            this._irTrackSettings = irTrackSettings;
            this._audioTrackSettings = audioTrackSettings;
            this._attachmentsSupported = attachmentsSupported;
    
            // FileMode.Create truncates any existing file with this name.
            this._binaryWriter = this.createBinaryWriter(fileName);
            // The order is fixed. The SeekHead must exist before Info, Tracks and Tags, because
            // each of those patches its own seek entry using saved SeekPosition offsets.
            this.writeEBMLHeader(this._binaryWriter);
            this.writeSegmentIDAndSizePlaceholder(this._binaryWriter);
            this.writeMetaSeekInformation(this._binaryWriter);
            this.writeSegmentInformation(this._binaryWriter);
            this.writeTracksInformation(this._binaryWriter);
            this.writeTaggingInformation(this._binaryWriter);
        }

        //  CloseMatroskaFile
        public void CloseMatroskaFile()
        {
            // StopRecording runs first so the last cluster and the Cues land inside the Segment
            // before its size is computed.
            if (this._movieStartTime != DateTime.MinValue)
                //  stop recording
                StopRecording(DateTime.Now);

            //  write the RealSegmentSize into the Segment entry placeholder
            if (_binaryWriter != null)
            {
                // Segment size is everything from the Segment data start to the current end,
                // including Cues and any attachment. It must be the last size patched, after
                // StopRecording has written its tail.
                Byte[] sizeANDbuf = EBMLElement.buildSizeField(_binaryWriter.BaseStream.Position - _segment_Offsets.Data_Position, (int)_segment_Offsets.Size_Length);
                updateFile(_binaryWriter, _segment_Offsets.Size_Position, sizeANDbuf);
            }

            //  flush and dispose of the binaryWriter
            if (_binaryWriter != null)
            {
                _binaryWriter.Flush();
                _binaryWriter.Dispose();
                _binaryWriter = null;
            }

            this._movieStartTime = DateTime.MinValue;
            this._visualLightTrackSettings = null;
            this._irTrackSettings = null;
            this._audioTrackSettings = null;
        }

        //  StartRecording
        public void StartRecording(DateTime movieStartTime)
        {
            //  exit if not yet opened file in prepration for writing
            if (_binaryWriter == null)
                return;

            // MinValue and MaxValue mean "no time given", so the current local time is used
            // instead.
            if ((movieStartTime == DateTime.MinValue) || (movieStartTime == DateTime.MaxValue))
                this._movieStartTime = DateTime.Now;
            else
                this._movieStartTime = movieStartTime;
        }

        //  StopRecording
        public void StopRecording(DateTime movieEndTime)
        {
            //  exit if not yet opened file in prepration for writing
            if ((this._binaryWriter == null) || (this._movieStartTime == DateTime.MinValue))
                return;

            //  flush the last cluster of data and set to NULL
            if (this._cluster != null)
            {
                // The pending cluster is only buffered in memory, so without this flush the last
                // up-to-50 ms of frames would be lost.
                this.writeCluster(this._binaryWriter, this._cluster);
                this._cluster = null;
            }

            //  write out the Cue data
            if (this._cues != null)
            {
                // Cues go after the last cluster so every CueClusterPosition they name already
                // exists. This also fills the Cues seek entry, which until now holds zeros.
                this.writeCues(this._binaryWriter, this._cues);
            }

            //  update the Duration value at the end of the Segment entry
            if ((movieEndTime == DateTime.MinValue) || (movieEndTime == DateTime.MaxValue))
                movieEndTime = DateTime.Now;
            TimeSpan diffTimeSpan = movieEndTime - this._movieStartTime;
            // Matroska floats are big-endian, while BitConverter yields machine order
            // (little-endian on .NET Framework on x86/x64), hence the reverse. Duration is in ms
            // because TimecodeScale is 1,000,000 ns. For example, a 12.5 s recording writes
            // 12500.0.
            Byte[] doubleBuf = BitConverter.GetBytes(diffTimeSpan.TotalMilliseconds);
            Array.Reverse(doubleBuf, 0, doubleBuf.Length);
            // Only the 8 data bytes are patched. The ID and the 8-byte size were laid down in
            // writeSegmentInformation, so the element length never changes.
            updateFile(_binaryWriter, _info_Duration_Offsets.Data_Position, doubleBuf);

            // Clearing the start time makes StopRecording and WriteFrameOfData no-ops until
            // StartRecording is called again. It also stops CloseMatroskaFile from writing Cues a
            // second time.
            this._movieStartTime = DateTime.MinValue;

        }

        //  WriteFrameOfData
        public void WriteFrameOfData(MatroskaWriter.DataType dataType, System.DateTime frameDateTime, byte[] data)
        {
            //  exit if not yet opened file in prepration for writing, or movie has not started yet (no StartRecording() call was made)
            if ((this._binaryWriter == null) || (this._movieStartTime == DateTime.MinValue))
                return;

            // Missing frame times fall back to the current local time, which mixes with caller
            // times only if both use the same clock.
            if ((frameDateTime == DateTime.MinValue) || (frameDateTime == DateTime.MaxValue))
                frameDateTime = DateTime.Now;

            //  if there is no current cluster being written out then create one,
            //      else if cluster time has passed then write a new one
            if (this._cluster == null)
            {
                //  starting a new cluster, so build a cuePoint entry
                this._cluster = new Cluster(this._movieStartTime, frameDateTime);
                addBlockToCluster(this._cluster, dataType, frameDateTime, data);
            }
            else if ((frameDateTime - this._cluster.ClusterDateTime).TotalMilliseconds > Cluster.ClusterFrequency)
            {
                this.writeCluster(this._binaryWriter, this._cluster);
                this._cluster = new Cluster(this._movieStartTime, frameDateTime);
                addBlockToCluster(this._cluster, dataType, frameDateTime, data);
            }
            else
            {
                addBlockToCluster(this._cluster, dataType, frameDateTime, data);
            }

            //  keep track of our cue position/time stamps
            if (this._cues != null)
            {
                // Cue entries run after the block is buffered, but CueClusterPositions is only
                // filled in when clusters are flushed. An early cue point may therefore refer to
                // the previous flushed cluster, or be skipped if no cluster has been written yet.
                this._cues.MakeCueEntry(frameDateTime, this._movieStartTime);
            }

        }

        //  addBlockToCluster
        private void addBlockToCluster(Cluster cluster, DataType dataType, DateTime frameDateTime, Byte[] data)
        {
            TimeSpan diffTimeSpan = frameDateTime - cluster.ClusterDateTime;
            int frameTimeCode = (int)Math.Round(diffTimeSpan.TotalMilliseconds);

            //  get track settings
            int trackNumber = -1;
            switch (dataType)
            {
                case DataType.Video:
                    if (this._visualLightTrackSettings != null)
                        trackNumber = this._visualLightTrackSettings.TrackNumber;
                    break;
                case DataType.Audio:
                    if (this._audioTrackSettings != null)
                        trackNumber = this._audioTrackSettings.TrackNumber;
                    break;
                case DataType.IR:
                    if (this._irTrackSettings != null)
                        trackNumber = this._irTrackSettings.TrackNumber;
                    break;
            }

            // Blocks for a data type whose track settings are null are silently dropped, as are
            // blocks for tracks whose number is not positive.
            if (trackNumber > 0)
            {
                SimpleBlockInfo sbi = new SimpleBlockInfo(trackNumber, frameTimeCode, true, data);
                cluster.SimpleBlocks.Add(sbi);
            }

        }

        //  WriteAttachmentsData
        public void WriteAttachmentsData(byte[] attachmentsData)
        {
            // The Attachments seek entry exists only when attachments were enabled at open. The
            // writer must be open, or this throws on the null writer.
            if (this._attachmentsSupported == true)
            {
                //  write the attachment section for the data
                this.writeAttachmentSection(this._binaryWriter, attachmentsData);
            }
        }

        #region EBML/Matroska Reader and Writer code


        //  createBinaryWriter
        private BinaryWriter createBinaryWriter(string fileName)
        {
            FileStream fs = File.Open(fileName, FileMode.Create);
            BinaryWriter bw = new BinaryWriter(fs);
            return bw;
        }

        //  writeEBMLHeader
        private void writeEBMLHeader(BinaryWriter binaryWriter)
        {
            int totalSize = 0;
            Byte[] ebmlBuf = null;

            //  EBMLVersion
            Byte[] buf1 = new Byte[1] { 1 };
            Byte[] eBMLVersionBuf = this.buildElement(Matroska.IDNumbers.EBMLVersion, buf1);
            totalSize += eBMLVersionBuf.Length;

            //  EBMLReadVersion
            Byte[] buf2 = new Byte[1] { 1 };
            Byte[] eBMLReadVersionBuf = this.buildElement(Matroska.IDNumbers.EBMLReadVersion, buf2);
            totalSize += eBMLReadVersionBuf.Length;

            //  EBMLMaxIDLength
            Byte[] buf3 = new Byte[1] { 4 };
            Byte[] eBMLMaxIDLengthBuf = this.buildElement(Matroska.IDNumbers.EBMLMaxIDLength, buf3);
            totalSize += eBMLMaxIDLengthBuf.Length;

            //  eBMLMaxSizeLengthBuf
            Byte[] buf4 = new Byte[1] { 8 };
            Byte[] eBMLMaxSizeLengthBuf = this.buildElement(Matroska.IDNumbers.EBMLMaxSizeLength, buf4);
            totalSize += eBMLMaxSizeLengthBuf.Length;

            //  DocType
            string docType = "matroska";
            Byte[] eBMLDocTypeBuf = this.buildElement(Matroska.IDNumbers.EBMLDocType, docType);
            totalSize += eBMLDocTypeBuf.Length;

            //  EBMLDocTypeVersion
            Byte[] buf5 = new Byte[1] { 2 };
            Byte[] eBMLDocTypeVersionBuf = this.buildElement(Matroska.IDNumbers.EBMLDocTypeVersion, buf5);
            totalSize += eBMLDocTypeVersionBuf.Length;

            //  EBMLDocTypeReadVersion
            Byte[] buf6 = new Byte[1] { 2 };
            Byte[] eBMLDocTypeReadVersionBuf = this.buildElement(Matroska.IDNumbers.EBMLDocTypeReadVersion, buf6);
            totalSize += eBMLDocTypeReadVersionBuf.Length;
            

            //  EBML element
            ebmlBuf = new Byte[totalSize];

            int offsest = 0;
            Buffer.BlockCopy(eBMLVersionBuf, 0, ebmlBuf, offsest, eBMLVersionBuf.Length); offsest += eBMLVersionBuf.Length; 
            Buffer.BlockCopy(eBMLReadVersionBuf, 0, ebmlBuf, offsest, eBMLReadVersionBuf.Length); offsest += eBMLReadVersionBuf.Length; 
            Buffer.BlockCopy(eBMLMaxIDLengthBuf, 0, ebmlBuf, offsest, eBMLMaxIDLengthBuf.Length); offsest += eBMLMaxIDLengthBuf.Length; 
            Buffer.BlockCopy(eBMLMaxSizeLengthBuf, 0, ebmlBuf, offsest, eBMLMaxSizeLengthBuf.Length); offsest += eBMLMaxSizeLengthBuf.Length; 
            Buffer.BlockCopy(eBMLDocTypeBuf, 0, ebmlBuf, offsest, eBMLDocTypeBuf.Length); offsest += eBMLDocTypeBuf.Length; 
            Buffer.BlockCopy(eBMLDocTypeVersionBuf, 0, ebmlBuf, offsest, eBMLDocTypeVersionBuf.Length); offsest += eBMLDocTypeVersionBuf.Length; 
            Buffer.BlockCopy(eBMLDocTypeReadVersionBuf, 0, ebmlBuf, offsest, eBMLDocTypeReadVersionBuf.Length); offsest += eBMLDocTypeReadVersionBuf.Length;
    
            Byte[] fullBufferToAdd = this.buildElement(Matroska.IDNumbers.EBML, ebmlBuf);
            binaryWriter.Write(fullBufferToAdd);
        }

        //  writeSegmentIDAndSizePlaceholder
        private void writeSegmentIDAndSizePlaceholder(BinaryWriter binaryWriter)
        {
            //  write Segment Element ID
            this._segment_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            Byte[] buf = this.getIDAsBytes(Matroska.IDNumbers.Segment);
            this._segment_Offsets.ID_Length = buf.Length;
            binaryWriter.Write(buf);

            //   write Segment Element Size placeholder - a Byte array of length 8 is written and updated later with the full Segment size
            //      8 bytes can hold a size of max Int64 in length (used in most movie files).
            this._segment_Offsets.Size_Position = binaryWriter.BaseStream.Position;

            this._segment_Offsets.Size_Length = 8;
            // An 8-byte EBML size field starts with the 0x01 length marker, so the placeholder is
            // already a valid 8-byte vint. CloseMatroskaFile overwrites it with the real size at
            // the same length, so no following byte moves.
            Byte[] placeholderSizeBuf = new Byte[this._segment_Offsets.Size_Length]; placeholderSizeBuf[0] = 1;
            
            binaryWriter.Write(placeholderSizeBuf);

            //  keep Data start position
            this._segment_Offsets.Data_Position = binaryWriter.BaseStream.Position;
        }

        //  writeMetaSeekInformation
        private void writeMetaSeekInformation(BinaryWriter binaryWriter)
        {
            ElementPositions metaSeekInformation_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf = this.getIDAsBytes(Matroska.IDNumbers.SeekHead);
            metaSeekInformation_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            metaSeekInformation_Offsets.ID_Length = buf.Length;
            binaryWriter.Write(buf); 

            //   write Element Size
            buf = new Byte[2];
            metaSeekInformation_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            metaSeekInformation_Offsets.Size_Length = 2;
            binaryWriter.Write(buf);

            //  keep Data start position
            metaSeekInformation_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            //  write seek entry for Info element
            writeSeekElement(binaryWriter, Matroska.IDNumbers.Info, this._seek_SeekPosition_Info_Offsets);

            //  write seek entry for Tracks element
            writeSeekElement(binaryWriter, Matroska.IDNumbers.Tracks, this._seek_SeekPosition_Tracks_Offsets);

            //  write seek entry for Tags element
            writeSeekElement(binaryWriter, Matroska.IDNumbers.Tags, this._seek_SeekPosition_Tags_Offsets);

            //  write seek entry for Cues element
            writeSeekElement(binaryWriter, Matroska.IDNumbers.Cues, this._seek_SeekPosition_Cues_Offsets);

            //  write seek entry for Attachments element
            if (this._attachmentsSupported == true)
                writeSeekElement(binaryWriter, Matroska.IDNumbers.Attachments, this._seek_SeekPosition_Attachments_Offsets);

            //  determine the size of the seek header, and write it at the start
            buf = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - metaSeekInformation_Offsets.Data_Position, (int)metaSeekInformation_Offsets.Size_Length);
            updateFile(binaryWriter, metaSeekInformation_Offsets.Size_Position, buf);

            //  write Void
            this.writeVoid(binaryWriter, 105);
        }

        //  writeSeekElement
        private void writeSeekElement(BinaryWriter binaryWriter, int seekID, ElementPositions savedElementPositions)
        {
            //  write Seek Element ID
            Byte[] buf1 = this.getIDAsBytes(Matroska.IDNumbers.Seek);
            binaryWriter.Write(buf1);

            //  write Seek Element Size
            Byte[] buf2 = EBMLElement.buildSizeField(18);
            binaryWriter.Write(buf2);

            //  write Seek ID for the element
            Byte[] buf3 = this.getIDAsBytes(seekID);
            Byte[] buf4 = this.buildElement(Matroska.IDNumbers.SeekID, buf3);
            binaryWriter.Write(buf4);

            //   write SeekPosition Element ID
            Byte[] seekPosition_ElementID = this.getIDAsBytes(Matroska.IDNumbers.SeekPosition);
            savedElementPositions.ID_Position = binaryWriter.BaseStream.Position;
            savedElementPositions.ID_Length = seekPosition_ElementID.Length;
            binaryWriter.Write(seekPosition_ElementID);

            //   write SeekPosition Element Size, length colapsed down compute for file length of Segment - using 8 byte value for larger files
            Byte[] seekPosition_Size = EBMLElement.buildSizeField(8);
            savedElementPositions.Size_Position = binaryWriter.BaseStream.Position;
            savedElementPositions.Size_Length = seekPosition_Size.Length;
            binaryWriter.Write(seekPosition_Size);

            //  write SeekPosition Element Data - just written as 8 byte value so value can be overwritten later with full file length (e.g. Int64.MaxValue)
            Byte[] seekPosition = new Byte[8];
            savedElementPositions.Data_Position = binaryWriter.BaseStream.Position;
            savedElementPositions.Data_Length = seekPosition.Length;
            binaryWriter.Write(seekPosition);
            //  data update of these values later after figuring out where real Info element is
        }

        //  writeSegmentInformation
        private void writeSegmentInformation(BinaryWriter binaryWriter)
        {
            ElementPositions element_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf = this.getIDAsBytes(Matroska.IDNumbers.Info);
            element_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            element_Offsets.ID_Length = buf.Length;
            binaryWriter.Write(buf);

            //   write Element Size, length computed after element is fully written - start with something of length 8 written
            buf = new Byte[8];
            element_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            element_Offsets.Size_Length = 8;
            buf[0] = 1;
            binaryWriter.Write(buf);

            //  keep Data start position
            element_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            //  write TimeCodeScale (TimeBase) - value of 1000000 is needed for milli-second operations on positions
            Byte[] timeBase = this.getIntAsBytes(1000000, 3);
            Byte[] timeBaseBuf = this.buildElement(Matroska.IDNumbers.TimecodeScale, timeBase);
            binaryWriter.Write(timeBaseBuf);

            //  Muxing App
            string muxApp = "Lavf54.20.3";
            Byte[] muxAppBuf = this.buildElement(Matroska.IDNumbers.MuxingApp, muxApp);
            binaryWriter.Write(muxAppBuf);

            //  WritingApp (appears after MuxingApp)
            string writingApp = "Lavf54.20.3";
            Byte[] writingAppBuf = this.buildElement(Matroska.IDNumbers.WritingApp, writingApp);
            binaryWriter.Write(writingAppBuf);


            //  SegmentUID - just use a new Guid here
            Guid segmentUID = Guid.NewGuid();
            Byte[] segmentUIDbuf = segmentUID.ToByteArray();

            Byte[] segmentUIDBuf = this.buildElement(Matroska.IDNumbers.SegmentUID, segmentUIDbuf);
            binaryWriter.Write(segmentUIDBuf);


            //  Duration holder
            Byte[] durationIDBuf = getIDAsBytes(Matroska.IDNumbers.Duration);

            this._info_Duration_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            this._info_Duration_Offsets.ID_Length = durationIDBuf.Length;
            binaryWriter.Write(durationIDBuf);

            //   write Element Size holder - a 8 byte Double value is put here 
            Byte[] durationSizeBuf = EBMLElement.buildSizeField(8);
            this._info_Duration_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            this._info_Duration_Offsets.Size_Length = (int)durationSizeBuf.Length;
            binaryWriter.Write(durationSizeBuf);

            //  write Element Data - just write initially as 8 bytes of empty data so updated later with Double value
            Byte[] durationDoubleBuf = new Byte[8];
            this._info_Duration_Offsets.Data_Position = binaryWriter.BaseStream.Position;
            this._info_Duration_Offsets.Data_Length = (int)durationDoubleBuf.Length;
            binaryWriter.Write(durationDoubleBuf);

            //  determine the size of the Info element, and write it at the location it was marked at for it
            buf = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - element_Offsets.Data_Position, (int)element_Offsets.Size_Length);
            updateFile(binaryWriter, element_Offsets.Size_Position, buf);

            //  finally update the SeekPosition value for the Info position,
            //      which includes the position in the Meta Seek Information section and the size of Segment ID and size fields
            byte[] seekPositionBuf = getIntAsBytes(element_Offsets.ID_Position - this._segment_Offsets.Data_Position, 8);
            updateFile(binaryWriter, this._seek_SeekPosition_Info_Offsets.Data_Position, seekPositionBuf);
        }

        //  writeTracksInformation
        private void writeTracksInformation(BinaryWriter binaryWriter)
        {
            ElementPositions element_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf = this.getIDAsBytes(Matroska.IDNumbers.Tracks);
            element_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            element_Offsets.ID_Length = buf.Length;
            binaryWriter.Write(buf);

            //   write Element Size, length computed after element is fully written - start with something of length 8 written
            buf = new Byte[8];
            element_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            element_Offsets.Size_Length = 8;
            binaryWriter.Write(buf);

            //  keep Data start position
            element_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            //  write a track entry for the visual light track
            if (this._visualLightTrackSettings != null)
            {
                this.writeTrackEntry(binaryWriter, this._visualLightTrackSettings.TrackNumber, this._visualLightTrackSettings.TrackUID, this._visualLightTrackSettings.TrackType,
                                     this._visualLightTrackSettings.CodecID, this._visualLightTrackSettings.DefaultDuration, this._visualLightTrackSettings.PixelWidth, this._visualLightTrackSettings.PixelHeight);
            }

            //  write a track entry for the IR track
            if (this._irTrackSettings != null)
            {
                this.writeTrackEntry(binaryWriter, this._irTrackSettings.TrackNumber, this._irTrackSettings.TrackUID, this._irTrackSettings.TrackType,
                                     this._irTrackSettings.CodecID, this._irTrackSettings.DefaultDuration, this._irTrackSettings.PixelWidth, this._irTrackSettings.PixelHeight);
            }

            //  write a track entry for the audio track
            if (this._audioTrackSettings != null)
            {
                this.writeTrackEntry(binaryWriter, this._audioTrackSettings.TrackNumber, this._audioTrackSettings.TrackUID, this._audioTrackSettings.TrackType,
                                     this._audioTrackSettings.CodecID, 0, 0, 0);
            }

            //  determine the size of the Tracks element, and write it at the location it was marked at for it
            buf = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - element_Offsets.Data_Position, (int)element_Offsets.Size_Length);
            updateFile(binaryWriter, element_Offsets.Size_Position, buf);

            //  update the SeekPosition value for the Tracks position,
            //      which includes the position in the Meta Seek Information section and the size of Segment ID and size fields
            byte[] seekPositionBuf = getIntAsBytes(element_Offsets.ID_Position - this._segment_Offsets.Data_Position, 8);
            updateFile(binaryWriter, this._seek_SeekPosition_Tracks_Offsets.Data_Position, seekPositionBuf);
        }

        //  writeTrackEntry
        private void writeTrackEntry(BinaryWriter binaryWriter, int trackNumber, int trackUID, TrackTypeEnum trackType, string codecID, long defaultDuration, int pixelWidth, int pixelHeight)
        {
            ElementPositions element_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf = this.getIDAsBytes(Matroska.IDNumbers.TrackEntry);
            element_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            element_Offsets.ID_Length = buf.Length;
            binaryWriter.Write(buf);

            //   write Element Size, length computed after element is fully written - start with something of length 8 written
            buf = new Byte[8];
            element_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            element_Offsets.Size_Length = 8;
            binaryWriter.Write(buf);

            //  keep Data start position
            element_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            //  write TrackNumber
            Byte[] trackNumberBuf = getIntAsBytes((long)trackNumber, 1);
            Byte[] trackNumBuf = this.buildElement(Matroska.IDNumbers.TrackNumber, trackNumberBuf);
            binaryWriter.Write(trackNumBuf);

            //  write TrackUID
            Byte[] trackUIDBuf = getIntAsBytes((long)trackUID, 1);
            Byte[] trackUIDbuf = this.buildElement(Matroska.IDNumbers.TrackUID, trackUIDBuf);
            binaryWriter.Write(trackUIDbuf);

            //  write FlagLacing (0x9C) for track
            Byte[] tType = getIntAsBytes(0, 1);
            // 0x9C is FlagLacing, set to 0 because every SimpleBlock holds a single unlaced frame.
            Byte[] tTypeBuf = this.buildElement(0x9C, tType);
            binaryWriter.Write(tTypeBuf);

            //  write Language
            string language = "und";
            Byte[] languageBuf = this.buildElement(Matroska.IDNumbers.Language, language);
            binaryWriter.Write(languageBuf);

            //  write CodecID
            Byte[] codecIDbuf = this.buildElement(Matroska.IDNumbers.CodecID, codecID);
            binaryWriter.Write(codecIDbuf);

            //  write TrackType
            Byte[] trackTypeBuf = getIntAsBytes((int)trackType, 1);
            Byte[] trackTypebuf = this.buildElement(Matroska.IDNumbers.TrackType, trackTypeBuf);
            binaryWriter.Write(trackTypebuf);

            //  write DefaultDuration
            Byte[] defaultDurationBuf = getIntAsBytes(defaultDuration);
            Byte[] defaultDurationbuf = this.buildElement(Matroska.IDNumbers.DefaultDuration, defaultDurationBuf);
            if (defaultDuration > 0)
                binaryWriter.Write(defaultDurationbuf);

            //  write track specific data at end
            switch (trackType)
            {
                case TrackTypeEnum.Video:
                    this.writeVideoSettings(binaryWriter, pixelWidth, pixelHeight);
                    break;
                case TrackTypeEnum.Audio:
                    break;
            }

            //  write the size of the element in the size section reserved above
            buf = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - element_Offsets.Data_Position, (int)element_Offsets.Size_Length);
            updateFile(binaryWriter, element_Offsets.Size_Position, buf);
        }

        //  writeVideoSettings
        private void writeVideoSettings(BinaryWriter binaryWriter, int pixelWidth, int pixelHeight)
        {
            ElementPositions element_Offsets = new ElementPositions();

            //   MATROSKA_ID_VIDEOSETTINGS
            Byte[] buf = this.getIDAsBytes(Matroska.IDNumbers.VideoSettings);
            element_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            element_Offsets.ID_Length = buf.Length;
            binaryWriter.Write(buf);

            //   write Element Size, length computed after element is fully written - start with something of length 8 written
            buf = new Byte[8];
            element_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            element_Offsets.Size_Length = 8;
            binaryWriter.Write(buf);

            //  keep Data start position
            element_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            //   MATROSKA_ID_VIDEOPIXELWIDTH
            Byte[] widthBuf = getIntAsBytes((long)pixelWidth, 2);
            Byte[] pixelWidthBuf = this.buildElement(Matroska.IDNumbers.PixelWidth, widthBuf);
            binaryWriter.Write(pixelWidthBuf);

            //   MATROSKA_ID_VIDEOPIXELHEIGHT
            Byte[] heightBuf = getIntAsBytes((long)pixelHeight, 2);
            Byte[] pixelHeightBuf = this.buildElement(Matroska.IDNumbers.PixelHeight, heightBuf);
            binaryWriter.Write(pixelHeightBuf);

            //  determine the size of the Video element, and write it at the location it was marked at for it
            buf = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - element_Offsets.Data_Position, (int)element_Offsets.Size_Length);
            updateFile(binaryWriter, element_Offsets.Size_Position, buf);
        }

        //  writeTaggingInformation - this adds tags to identify where the file was created - other optional 'Tags' can be added after this - consult Matroska.IDNumbers for list
        private void writeTaggingInformation(BinaryWriter binaryWriter)
        {
            ElementPositions element_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf = this.getIDAsBytes(Matroska.IDNumbers.Tags);
            element_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            element_Offsets.ID_Length = buf.Length;
            binaryWriter.Write(buf);

            //   write Element Size, length computed after element is fully written - start with something of length 8 written
            buf = new Byte[8];
            element_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            element_Offsets.Size_Length = 8;
            binaryWriter.Write(buf);

            //  keep Data start position
            element_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            //   MATROSKA_ID_SIMPLETAG encoder
            writeTagForEncoder(binaryWriter);

            //   only write tag for attachments if attachments being used
            if (this._attachmentsSupported == true)
            {
                writeTagForAttachments(binaryWriter);        //   MATROSKA_ID_ATTACHMENTS tag
            }

            //  determine the size of the Tags element, and write it at the location it was marked at for it
            buf = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - element_Offsets.Data_Position, (int)element_Offsets.Size_Length);
            updateFile(binaryWriter, element_Offsets.Size_Position, buf);

            //  update the SeekPosition value for the Tags position,
            //      which includes the position in the Meta Seek Information section and the size of Segment ID and size fields
            byte[] seekPositionBuf = getIntAsBytes(element_Offsets.ID_Position - this._segment_Offsets.Data_Position, 8);
            updateFile(binaryWriter, this._seek_SeekPosition_Tags_Offsets.Data_Position, seekPositionBuf);
        }

        //  writeTagForEncoder
        private void writeTagForEncoder(BinaryWriter binaryWriter)
        {
            ElementPositions tag_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf1 = this.getIDAsBytes(Matroska.IDNumbers.Tag);
            tag_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            tag_Offsets.ID_Length = buf1.Length;
            binaryWriter.Write(buf1);

            //   write Tag Size, length computed after tag is fully written - start with something of length 8 written
            Byte[] buf2 = new Byte[8];
            tag_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            tag_Offsets.Size_Length = 8;
            binaryWriter.Write(buf2);

            //  keep Data start position
            tag_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            this.writeTargetsForEncoder(binaryWriter);
            this.writeSimpleTag(binaryWriter, "ENCODER", "Lavf54.20.3");

            //  write Size back in - which is the differnce between current write position and start position where this was written
            Byte[] buf4 = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - tag_Offsets.Data_Position, (int)tag_Offsets.Size_Length);
            updateFile(binaryWriter, tag_Offsets.Size_Position, buf4);
        }

        //  writeTagForAttachments
        private void writeTagForAttachments(BinaryWriter binaryWriter)
        {
            ElementPositions tag_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf1 = this.getIDAsBytes(Matroska.IDNumbers.Tag);
            tag_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            tag_Offsets.ID_Length = buf1.Length;
            binaryWriter.Write(buf1);

            //   write Tag Size, length computed after tag is fully written - start with something of length 8 written
            Byte[] buf2 = new Byte[8];
            tag_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            tag_Offsets.Size_Length = 8;
            binaryWriter.Write(buf2);

            //  keep Data start position
            tag_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            this.writeTargetsForAttachments(binaryWriter);
            this.writeSimpleTag(binaryWriter, "FILENAME", "SelmetraAttachments.gpbenc");
            this.writeSimpleTag(binaryWriter, "MIMETYPE", "application/protobuf");

            //  write Size back in - which is the differnce between current write position and start position where this was written
            Byte[] buf4 = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - tag_Offsets.Data_Position, (int)tag_Offsets.Size_Length);
            updateFile(binaryWriter, tag_Offsets.Size_Position, buf4);
        }

        //  writeTargetsForEncoder
        private void writeTargetsForEncoder(BinaryWriter binaryWriter)
        {
            ElementPositions target_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf1 = this.getIDAsBytes(Matroska.IDNumbers.Targets);
            target_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            target_Offsets.ID_Length = buf1.Length;
            binaryWriter.Write(buf1);

            //   write Targets Size, length computed after Targets is fully written - start with something of length 8 written
            Byte[] buf2 = new Byte[8];
            target_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            target_Offsets.Size_Length = 8;
            binaryWriter.Write(buf2);

            //  keep Data start position
            target_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            //  write Size back in - which is the differnce between current write position and start position where this was written
            Byte[] buf4 = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - target_Offsets.Data_Position, (int)target_Offsets.Size_Length);
            updateFile(binaryWriter, target_Offsets.Size_Position, buf4);
        }

        //  writeTargetsForAttachments
        private void writeTargetsForAttachments(BinaryWriter binaryWriter)
        {
            ElementPositions target_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf1 = this.getIDAsBytes(Matroska.IDNumbers.Targets);
            target_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            target_Offsets.ID_Length = buf1.Length;
            binaryWriter.Write(buf1);

            //   write Targets Size, length computed after Targets is fully written - start with something of length 8 written
            Byte[] buf2 = new Byte[8];
            target_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            target_Offsets.Size_Length = 8;
            binaryWriter.Write(buf2);

            //  keep Data start position
            target_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            // 0x63C5 is TagTrackUID, used here as written, with the value 4.
            Byte[] tagAttachmentType = this.getIntAsBytes(4, 1);
            Byte[] tagAttachmentTypeBuf = this.buildElement(0x63C5, tagAttachmentType);
            binaryWriter.Write(tagAttachmentTypeBuf);

            //  write Size back in - which is the differnce between current write position and start position where this was written
            Byte[] buf4 = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - target_Offsets.Data_Position, (int)target_Offsets.Size_Length);
            updateFile(binaryWriter, target_Offsets.Size_Position, buf4);
        }

        //  writeSimpleTag
        private void writeSimpleTag(BinaryWriter binaryWriter, string tagName, string tagString)
        {
            ElementPositions simpleTag_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf2 = this.getIDAsBytes(Matroska.IDNumbers.SimpleTag);
            simpleTag_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            simpleTag_Offsets.ID_Length = buf2.Length;
            binaryWriter.Write(buf2);

            //   write SimpleTag Size, length computed after SimpleTag is fully written - start with something of length 8 written
            Byte[] buf3 = new Byte[8];
            simpleTag_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            simpleTag_Offsets.Size_Length = 8;
            binaryWriter.Write(buf3);
            
            //  keep Data start position
            simpleTag_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            Byte[] eSimpleTagName = this.buildElement(Matroska.IDNumbers.TagName, tagName);
            binaryWriter.Write(eSimpleTagName);

            Byte[] eSimpleTagString = this.buildElement(Matroska.IDNumbers.TagString, tagString);
            binaryWriter.Write(eSimpleTagString);

            //  write Size back in - which is the differnce between current write position and start position where this was written
            Byte[] buf5 = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - simpleTag_Offsets.Data_Position, (int)simpleTag_Offsets.Size_Length);
            updateFile(binaryWriter, simpleTag_Offsets.Size_Position, buf5);
        }

        //  writeCluster
        private void writeCluster(BinaryWriter binaryWriter, Cluster cluster)
        {
            ElementPositions element_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf = this.getIDAsBytes(Matroska.IDNumbers.Cluster);
            element_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            element_Offsets.ID_Length = buf.Length;
            binaryWriter.Write(buf);

            //   write Element Size, length computed after element is fully written - start with something of length 8 written
            buf = new Byte[8];
            element_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            element_Offsets.Size_Length = 8;
            binaryWriter.Write(buf);

            //  keep Data start position
            element_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            //  write TimeCode - relative to start of Segment
            Byte[] timeCodeBuf = getIntAsBytes(cluster.TimeCode);
            Byte[] timeCodeElementBuf = this.buildElement(Matroska.IDNumbers.TimeCode, timeCodeBuf);
            binaryWriter.Write(timeCodeElementBuf);

            //  write out the simple block(s)
            foreach (SimpleBlockInfo sbi in cluster.SimpleBlocks)
            {
                //  update this potential cue track position
                if (this._cues != null)
                {
                    // CueClusterPositions has NumberOfTracks (3) slots indexed by TrackNumber - 1,
                    // so track numbers must lie in 1..3 or this throws. The stored value is the
                    // cluster's ID offset from the start of Segment data, as cue positions are
                    // segment-relative; the cast to int limits it to about 2 GB into the segment.
                    this._cues.CueClusterPositions[sbi.TrackNumber - 1] = (int)(element_Offsets.ID_Position - this._segment_Offsets.Data_Position);
                }

                //  save off IR from this cluster for later writing into the frame map file
                if (this._irTrackSettings != null && sbi.TrackNumber == this._irTrackSettings.TrackNumber)
                {
                    // Absolute frame time is the cluster timecode plus the block's relative
                    // timecode, both in ms. For example, cluster 1200 and block 37 give 1237.
                    uint frameTimeCode = (uint)(cluster.TimeCode + sbi.Timecode_ms);

                    FRAME_MAP_ENTRY_RECORD frameMapEntryRecord = new FRAME_MAP_ENTRY_RECORD();
                    // Frame indices count only IR blocks, in write order, so they stay dense (0,
                    // 1, 2...) even when visible-light frames are interleaved.
                    frameMapEntryRecord.frameIndex = this._frameNumber;
                    frameMapEntryRecord.msReading = (int)frameTimeCode;
                    // The recorded position is taken before the SimpleBlock element is written, so
                    // it points at the SimpleBlock ID, not at the frame payload inside it.
                    frameMapEntryRecord.blockPositionInMKVFile = binaryWriter.BaseStream.Position;
                    // The first payload byte is stored as the frame type, so an IR frame with an
                    // empty data array throws here.
                    frameMapEntryRecord.frameType = sbi.Data[0];
                    this._frameMapEntriesList.Add(frameMapEntryRecord);

                    this._frameNumber++;
                } 

                //  write it out
                Byte[] simpleBlockbuf = this.buildSimpleBlock_Element(sbi);
                binaryWriter.Write(simpleBlockbuf);
            }

            //  determine the size of the Cluster element, and write it at the location it was marked at for it
            buf = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - element_Offsets.Data_Position, (int)element_Offsets.Size_Length);
            updateFile(binaryWriter, element_Offsets.Size_Position, buf);
        }

        //  buildSimpleBlock_Element
        private Byte[] buildSimpleBlock_Element(SimpleBlockInfo simpleBlockInfo)
        {
            Byte[] simpleBlockBuf = this.buildSimpleBlock(simpleBlockInfo);
            Byte[] elementBuf = this.buildElement(Matroska.IDNumbers.SimpleBlock, simpleBlockBuf);
            return elementBuf;
        }

        //  buildSimpleBlock
        private Byte[] buildSimpleBlock(SimpleBlockInfo simpleBlockInfo)
        {
            // Block header layout: one byte for the track number as a one-byte EBML vint (valid
            // for tracks 1..126), a two-byte big-endian relative timecode, and one flags byte. The
            // payload follows at offset 4.
            Byte[] buf = new Byte[simpleBlockInfo.Data.Length + 4];   //  starting buffer size:  4 bytes - 1 byte for tracknumber, 2 bytes for timecode, 1 byte for flags

            //  complete tracknumer, timecode, keyframe set at the beginning of the buffer
            Byte[] tnBuf = EBMLElement.buildSizeField(simpleBlockInfo.TrackNumber);
            // Only the first byte of the size-field encoding is kept, which assumes buildSizeField
            // returns a one-byte vint for small track numbers. For example, track 2 gives 0x82.
            buf[0] = tnBuf[0];     //  only need 1 byte for tracknumber
            // Relative timecodes must fit in two bytes. Values above 32767 would read as negative
            // in a signed block timecode. With ClusterFrequency 50 the offset stays near 50 ms
            // unless frames arrive far apart, but a gap is measured from the cluster start, so the
            // block that opens a new cluster is always 0.
            Buffer.BlockCopy(getIntAsBytes(simpleBlockInfo.Timecode_ms, 2), 0, buf, 1, 2);   //  2 bytes for timecode
            // 0x80 is the SimpleBlock keyframe flag. Every block is built with KeyFrame true, so
            // each frame is independently seekable.
            buf[3] = simpleBlockInfo.KeyFrame == true ? (Byte)0x80 : (Byte)0;    //  1 byte for flags (keyframe)
 
            //  copy the data right from the bin data to start ar 4th byte item
            Buffer.BlockCopy(simpleBlockInfo.Data, 0, buf, 4, simpleBlockInfo.Data.Length);

            return buf;
        }

        //  writeCues
        private void writeCues(BinaryWriter binaryWriter, Cues cues)
        {
            ElementPositions element_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf = this.getIDAsBytes(Matroska.IDNumbers.Cues);
            element_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            element_Offsets.ID_Length = buf.Length;
            binaryWriter.Write(buf);

            //   write Element Size, length computed after element is fully written - start with something of length 8 written
            buf = new Byte[8];
            element_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            element_Offsets.Size_Length = 8;
            binaryWriter.Write(buf);

            //  keep Data start position
            element_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            //  write out each of the cue points
            foreach (CuePoint cuePoint in cues.CuePoints)
            {
                this.writeCuePoint(binaryWriter, cuePoint);
            }

            //  write Size back in - which is the differnce between current write position and start position where this was written
            buf = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - element_Offsets.Data_Position, (int)element_Offsets.Size_Length);
            updateFile(binaryWriter, element_Offsets.Size_Position, buf);

            //  update the SeekPosition value for the Cues position,
            //      which includes the position in the Meta Seek Information section and the size of Segment ID and size fields
            byte[] seekPositionBuf = getIntAsBytes(element_Offsets.ID_Position - this._segment_Offsets.Data_Position, 8);
            updateFile(binaryWriter, this._seek_SeekPosition_Cues_Offsets.Data_Position, seekPositionBuf);
        }

        //  writeCuePoint
        private void writeCuePoint(BinaryWriter binaryWriter, CuePoint cuePoint)
        {
            ElementPositions element_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf = this.getIDAsBytes(Matroska.IDNumbers.CuePoint);
            element_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            element_Offsets.ID_Length = buf.Length;
            binaryWriter.Write(buf);

            //   write Element Size, length computed after element is fully written - start with something of length 8 written
            buf = new Byte[8];
            element_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            element_Offsets.Size_Length = 8;
            binaryWriter.Write(buf);

            //  keep Data start position
            element_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            //  write CueTime
            Byte[] cueTimeBuf = getIntAsBytes(cuePoint.CueTime);
            Byte[] cueTimeElementBuf = this.buildElement(Matroska.IDNumbers.CueTime, cueTimeBuf);
            binaryWriter.Write(cueTimeElementBuf);

            //  write out the cuetrackpositions for this cuepoint
            foreach (CueTrackPositions cuetrackPosition in cuePoint.CueTrackPositions)
            {
                this.writeCueTrackPositions(binaryWriter, cuetrackPosition);
            }

            //  write Size back in - which is the differnce between current write position and start position where this was written
            buf = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - element_Offsets.Data_Position, (int)element_Offsets.Size_Length);
            updateFile(binaryWriter, element_Offsets.Size_Position, buf);
        }

        //  writeCueTrackPositions
        private void writeCueTrackPositions(BinaryWriter binaryWriter, CueTrackPositions cueTrackPositions)
        {
            ElementPositions element_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf = this.getIDAsBytes(Matroska.IDNumbers.CueTrackPositions);
            element_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            element_Offsets.ID_Length = buf.Length;
            binaryWriter.Write(buf);

            //   write Element Size, length computed after element is fully written - start with something of length 8 written
            buf = new Byte[8];
            element_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            element_Offsets.Size_Length = 8;
            binaryWriter.Write(buf);

            //  keep Data start position
            element_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            //  CueTrack write and write
            Byte[] trackNumberBuf = getIntAsBytes((long)cueTrackPositions.CueTrack, 1);
            Byte[] trackNumBuf = this.buildElement(Matroska.IDNumbers.CueTrack, trackNumberBuf);
            binaryWriter.Write(trackNumBuf);

            //  write CueClusterPosition
            Byte[] cueClusterPositionBuf = getIntAsBytes(cueTrackPositions.ClusterPosition);
            Byte[] cueClusterPositionElementBuf = this.buildElement(Matroska.IDNumbers.CueClusterPosition, cueClusterPositionBuf);
            binaryWriter.Write(cueClusterPositionElementBuf);

            //  write Size back in - which is the differnce between current write position and start position where this was written
            buf = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - element_Offsets.Data_Position, (int)element_Offsets.Size_Length);
            updateFile(binaryWriter, element_Offsets.Size_Position, buf);
        }

        //  writeAttachmentSection
        private void writeAttachmentSection(BinaryWriter binaryWriter, Byte[] attachmentData)
        {
            ElementPositions element_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf = this.getIDAsBytes(Matroska.IDNumbers.Attachments);
            element_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            element_Offsets.ID_Length = buf.Length;
            binaryWriter.Write(buf);

            //   write Element Size, length computed after element is fully written - start with something of length 8 written
            buf = new Byte[8];
            element_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            element_Offsets.Size_Length = 8;
            binaryWriter.Write(buf);

            //  keep Data start position
            element_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            //  write Attachment type entry
            this.writeAttachedFile(binaryWriter, attachmentData);

            //  write Size back in - which is the differnce between current write position and start position where this was written
            buf = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - element_Offsets.Data_Position, (int)element_Offsets.Size_Length);
            updateFile(binaryWriter, element_Offsets.Size_Position, buf);

            //  update the SeekPosition value for the Attachments position,
            //      which includes the position in the Meta Seek Information section and the size of Segment ID and size fields
            byte[] seekPositionBuf = getIntAsBytes(element_Offsets.ID_Position - this._segment_Offsets.Data_Position, 8);
            updateFile(binaryWriter, this._seek_SeekPosition_Attachments_Offsets.Data_Position, seekPositionBuf);
        }

        //  writeAttachedFile
        private void writeAttachedFile(BinaryWriter binaryWriter, Byte[] attachmentData)
        {
            ElementPositions element_Offsets = new ElementPositions();

            //  write Element ID
            Byte[] buf = this.getIDAsBytes(Matroska.IDNumbers.AttachedFile);
            element_Offsets.ID_Position = binaryWriter.BaseStream.Position;
            element_Offsets.ID_Length = buf.Length;
            binaryWriter.Write(buf);

            //   write Element Size, length computed after element is fully written - start with something of length 8 written
            buf = new Byte[8];
            element_Offsets.Size_Position = binaryWriter.BaseStream.Position;
            element_Offsets.Size_Length = 8;
            binaryWriter.Write(buf);

            //  keep Data start position
            element_Offsets.Data_Position = binaryWriter.BaseStream.Position;

            //  write FileName
            Byte[] AttachedFileNameBuf = this.buildElement(Matroska.IDNumbers.AttachedFileName, "SelmetraAttachments.gpbenc");
            binaryWriter.Write(AttachedFileNameBuf);

            Byte[] AttachedFileMimeTypeBuf = this.buildElement(Matroska.IDNumbers.AttachedFileMimeType, "application/proto");
            binaryWriter.Write(AttachedFileMimeTypeBuf);

            //  write Data
            Byte[] AttachedFileDataBuf = this.buildElement(Matroska.IDNumbers.AttachedFileData, attachmentData);
            binaryWriter.Write(AttachedFileDataBuf);

            //  while Uid
            Guid attachedFileUID = Guid.NewGuid();
            Byte[] attachedFileUIDbuf = attachedFileUID.ToByteArray();
            Byte[] AttachedFileUIDBuf = this.buildElement(Matroska.IDNumbers.AttachedFileUID, attachedFileUIDbuf);
            binaryWriter.Write(AttachedFileUIDBuf);
            
            //  write Description
            string description = "Selmetra Attachment Data";
            Byte[] AttachedFileDescriptionBuf = this.buildElement(Matroska.IDNumbers.AttachedFileDescription, description);
            binaryWriter.Write(AttachedFileDescriptionBuf);

            //  write Size back in - which is the differnce between current write position and start position where this was written
            buf = EBMLElement.buildSizeField(binaryWriter.BaseStream.Position - element_Offsets.Data_Position, (int)element_Offsets.Size_Length);
            updateFile(binaryWriter, element_Offsets.Size_Position, buf);
        }

        //  writeVoid
        private void writeVoid(BinaryWriter binaryWriter, int numberOfBytes)
        {
            Byte[] voidBufData = new Byte[numberOfBytes];
            Byte[] voidBuf = this.buildElement(Matroska.IDNumbers.Void, voidBufData);
            binaryWriter.Write(voidBuf);
        }

        //  updateFile
        private void updateFile(BinaryWriter binaryWriter, long updatePosition, Byte[] updateData)
        {
            long lastPosition = binaryWriter.BaseStream.Position;
            // The write happens at an earlier offset and the position is then restored, so
            // sequential writing goes on at the end. The patch must be exactly as long as the
            // reserved field, or it will overwrite the following bytes.
            binaryWriter.BaseStream.Position = updatePosition;
            binaryWriter.Write(updateData);
            binaryWriter.BaseStream.Position = lastPosition;
        }

        //  buildElement
        private Byte[] buildElement(int intID, string strData)
        {
            Byte[] strDataBytes = this._encoding.GetBytes(strData);
            return buildElement(intID, strDataBytes);
        }

        //  buildElement
        private Byte[] buildElement(int intID, Byte[] data)
        {
            Byte[] element = null;
            Byte[] idBuf = this.getIDAsBytes(intID);
            // The size field is sized to the data length. For elements that are patched later, the
            // caller reserves a fixed-length field itself instead.
            Byte[] sizeBuf = EBMLElement.buildSizeField(data.Length);
            element = new Byte[idBuf.Length + sizeBuf.Length + data.Length];
            Buffer.BlockCopy(idBuf, 0, element, 0, idBuf.Length);
            Buffer.BlockCopy(sizeBuf, 0, element, idBuf.Length, sizeBuf.Length);
            Buffer.BlockCopy(data, 0, element, idBuf.Length + sizeBuf.Length, data.Length);
            return element;
        }

        //  getIDAsBytes
        private Byte[] getIDAsBytes(int intID)
        {
            //-----------------------------------------------------
            //  This code allows me to pass in any of the Matroska
            //      IDs as a single Int32 value.  It then parses
            //      apart the length and encodes the entire ID back
            //      into a short Byte array of the exact length needed
            //-----------------------------------------------------

            //  Get minimum length of bytes needed to represent I/O number
            int numBytes = 0;
            for (numBytes = 0; numBytes < 4; numBytes++)
            {
                // The first zero shift gives the ID's byte length. IDs already carry their EBML
                // length marker, so no marker is added here. For example, 0x1A45DFA3 gives 4
                // bytes.
                if (((intID >> (numBytes * 8))) == 0)
                    break;
            }

            //  Construct small array of exactly the number of bytes
            Byte[] buffer = new Byte[numBytes];

            //  right shift off the low order byte until the number is 0
            for (int i = 0; i < numBytes; i++)
            {
                Byte byteToAdd = (Byte)((intID >> (i * 8)) & 0xFF);
                buffer[numBytes - i - 1] = byteToAdd;
            }

            //  Return the exact Byte size array
            return buffer;
        }


        //  getIntAsBytes - this version consumes the entire Int64 size
        private Byte[] getIntAsBytes(Int64 intValue)
        {
            //-----------------------------------------------------
            //  This code creates a Byte array of the exact Byte size
            //      of the Int64 value passed in
            //-----------------------------------------------------

            //  Get minimum length of bytes needed to represent I/O number
            int numBytes = 0;
            for (numBytes = 0; numBytes < 8; numBytes++)
            {
                // Negative values never shift to zero, so they always take all 8 bytes.
                if (((intValue >> (numBytes * 8))) == 0)
                    break;
            }
            // Zero still needs one data byte, so 0 encodes as [0x00], not an empty array.
            numBytes = (numBytes == 0) ? 1 : numBytes;

            //  Construct small array of exactly the number of bytes
            Byte[] buffer = new Byte[numBytes];

            //  right shift off the low order byte until the number is 0
            for (int i = 0; i < numBytes; i++)
            {
                Byte byteToAdd = (Byte)((intValue >> (i * 8)) & 0xFF);
                buffer[numBytes - i - 1] = byteToAdd;
            }

            //  Return the exact Byte size array
            return buffer;
        }

        //  getIntAsBytes - this version is for pccuying a specific size into the Byte array, i.e. force it to have a certain number of bytes as output
        private Byte[] getIntAsBytes(Int64 intValue, Int64 numBytes)
        {
            //-----------------------------------------------------
            //  This code creates a Byte array of the exact Byte size
            //      of the Int64 value passed in
            //-----------------------------------------------------

            //  Get minimum length of bytes needed to represent I/O number
            int numLen = 0;
            // The output has a fixed length, right-aligned big-endian with leading zeros. Bytes
            // beyond numBytes are dropped, so values must fit. For example, 1000000 in 3 bytes is
            // 0F 42 40.
            for (numLen = 0; numLen < numBytes; numLen++)
            {
                if (((intValue >> (numLen * 8))) == 0)
                    break;
            }

            //  Construct small array of exactly the number of bytes
            Byte[] buffer = new Byte[numBytes];

            //  right shift off the low order byte until the number is 0
            for (int i = 0; i < numLen; i++)
            {
                Byte byteToAdd = (Byte)((intValue >> (i * 8)) & 0xFF);
                buffer[numBytes - i - 1] = byteToAdd;
            }

            //  Return the exact Byte size array
            return buffer;
        }



        #endregion

    }
}
