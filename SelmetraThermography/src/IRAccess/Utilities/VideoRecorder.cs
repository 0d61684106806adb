/*
 * Records visible-light, infrared and audio frames into a Matroska file through one MatroskaWriter
 * that it creates. The constructor decides which track settings exist and leaves omitted tracks
 * null. StartRecording opens the file and starts the writer, and the Write methods pass frames on.
 * StopRecording, WriteAttachmentsData and CloseMatroskaFile end the run, and the last two stop an
 * active recording first. Infrared frames are encoded according to CompressionScheme, and the
 * high-compression path keeps the previous frame and a keyframe counter between calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using System.Windows.Forms;
using Selmetra.Thermography.IRAccess.Phantom;
using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// Summary description for VideoRecorder.
    /// </summary>
    public class VideoRecorder
    {
        private int _irFrameCount;

        /// <summary>
        /// Each setting stays null when its track is not included, and the nulls are passed to
        /// OpenMatroskaFile as they are.
        /// </summary>
        private MatroskaWriter.VisualLightTrackSettings _visualLightTrackSettings;
        private MatroskaWriter.IRTrackSettings _irTrackSettings;
        private MatroskaWriter.AudioTrackSettings _audioTrackSettings;

        private MatroskaWriter _matroskaWriter;
        /// <summary>
        /// Lengths of the encoded infrared frames, visible-light frames and attachments passed to
        /// the writer, added after each write.
        /// </summary>
        private long _movieRecording_TotalBytes_Written;

        /// <summary>
        /// State from the previous infrared frame, passed by reference so the high-compression
        /// encoder can read or replace it between calls.
        /// </summary>
        private byte[] _previousData;
        /// <summary>
        /// Frames written since the last reported keyframe, compared with _keyFrameInterval to
        /// force the next keyframe.
        /// </summary>
        private short _framesWithoutKey;
        private DataFormatType _dataFormatType;

        /// <summary>
        /// The count is reset to 0 and then incremented on the keyframe itself, so a keyframe is
        /// requested on the 11th frame after the previous one, provided the encoder honors every
        /// request.
        /// </summary>
        private int _keyFrameInterval = 10;
        private byte _numChunksToProccess = 8;

        /// <summary>
        /// Request for a full frame. It is set at construction, by StartRecording, by a scheme
        /// change and by the interval check, and cleared only by StopRecording or when the encoder
        /// reports a keyframe.
        /// </summary>
        private bool _makeKeyFrame = true;

        private EncodeStaticTree _tree = new EncodeStaticTree();

        public bool IsRecording { get; private set; }
        public DateTime MovieStartTime { get; private set; }

        private CompressionScheme _compressionScheme = CompressionScheme.Lossless_HighCompression;
        public CompressionScheme CompressionScheme
        {
            get { return _compressionScheme; }
            set
            {
                _compressionScheme = value;
                _makeKeyFrame = true; // when we change compression scheme 
                                      // from a compressed one to a different 
                                      // compressed one, we have to write 
                                      // a complete frame and not a difference
            }
        }

        /// <summary>
        /// Video recorder with the following capabilities ...
        /// </summary>
        public VideoRecorder(bool includeVLTrack, bool includeIRTrack, bool includeAudioTrack, bool includeAttachments,
                             int vlPixelWidth, int vlPixelHeight, int irPixelWidth, int irPixelHeight,
                             int audioChannels, double audioSamplingFrequency, int audioBitDepth)
        {
            // Both leading arguments of the track settings use 1 for visible light, 2 for audio
            // and 3 for infrared. The compression scheme keeps its field default of
            // Lossless_HighCompression.
            IsRecording = false;
            MovieStartTime = DateTime.MinValue;
            _matroskaWriter = new MatroskaWriter();

            _visualLightTrackSettings = null;
            _irTrackSettings = null;
            _audioTrackSettings = null;

            if (includeVLTrack)
            {
                _visualLightTrackSettings = new MatroskaWriter.VisualLightTrackSettings(1,
                                                                      1,
                                                                      MatroskaWriter.TrackTypeEnum.Video,
                                                                      "V_MPEG4/ISO/AVC",
                                                                      50,
                                                                      vlPixelWidth,
                                                                      vlPixelHeight);
            }

            if (includeIRTrack)
            {
                _irTrackSettings = new MatroskaWriter.IRTrackSettings(3,
                                                                      3,
                                                                      MatroskaWriter.TrackTypeEnum.Video,
                                                                      "V_SELMETRA/HUFF",
                                                                      50,
                                                                      irPixelWidth,
                                                                      irPixelHeight);
            }

            if (includeAudioTrack)
            {
                _audioTrackSettings = new MatroskaWriter.AudioTrackSettings(2,
                                                                      2,
                                                                      MatroskaWriter.TrackTypeEnum.Audio,
                                                                      "A_PCM/INT/LIT",
                                                                      audioChannels,
                                                                      audioSamplingFrequency,
                                                                      audioBitDepth);
            }

            int headerSize = Marshal.SizeOf(typeof(PhantomWrapper.VC_IRB_IRDATA_HEADER_v2));

            _irFrameCount = 0;
        }

        /// <summary>
        /// Video recorder with the following capabilities ...
        /// </summary>
        public VideoRecorder(bool includeVLTrack, bool includeIRTrack, bool includeAudioTrack, bool includeAttachments,
                             int vlPixelWidth, int vlPixelHeight, int irPixelWidth, int irPixelHeight,
                             int audioChannels, double audioSamplingFrequency, int audioBitDepth, int headerSize,
                             CompressionScheme desiredCompressionScheme)
        {
            IsRecording = false;
            MovieStartTime = DateTime.MinValue;
            _matroskaWriter = new MatroskaWriter();

            _visualLightTrackSettings = null;
            _irTrackSettings = null;
            _audioTrackSettings = null;

            // Assigned to the field rather than through the setter; _makeKeyFrame is already true
            // from its initializer.
            _compressionScheme = desiredCompressionScheme;

            if (includeVLTrack)
            {
                _visualLightTrackSettings = new MatroskaWriter.VisualLightTrackSettings(1,
                                                                      1,
                                                                      MatroskaWriter.TrackTypeEnum.Video,
                                                                      "V_MPEG4/ISO/AVC",
                                                                      50,
                                                                      vlPixelWidth,
                                                                      vlPixelHeight);
            }

            if (includeIRTrack)
            {
                _irTrackSettings = new MatroskaWriter.IRTrackSettings(3,
                                                                      3,
                                                                      MatroskaWriter.TrackTypeEnum.Video,
                                                                      "V_SELMETRA/HUFF",
                                                                      50,
                                                                      irPixelWidth,
                                                                      irPixelHeight);
            }

            if (includeAudioTrack)
            {
                _audioTrackSettings = new MatroskaWriter.AudioTrackSettings(2,
                                                                      2,
                                                                      MatroskaWriter.TrackTypeEnum.Audio,
                                                                      "A_PCM/INT/LIT",
                                                                      audioChannels,
                                                                      audioSamplingFrequency,
                                                                      audioBitDepth);
            }

            _irFrameCount = 0;
        }

        public void StartRecording(string fileName, DateTime startTime)
        {
            // The file is opened with the track settings before the writer starts. The byte total
            // is then reset and a keyframe requested, so the first infrared frame of the run is a
            // full frame.
            _matroskaWriter.OpenMatroskaFile(fileName, _visualLightTrackSettings, _irTrackSettings, _audioTrackSettings, true);
            MovieStartTime = startTime;
            _matroskaWriter.StartRecording(startTime);
            _movieRecording_TotalBytes_Written = 0;
            _makeKeyFrame = true;
            IsRecording = true;
        }

        public void WriteVLFrameOfData(DateTime frameDateTime, byte[] data)
        {
            // Visible-light data goes to the writer unchanged, and no IsRecording check is made
            // here.
            _matroskaWriter.WriteFrameOfData(MatroskaWriter.DataType.Video, frameDateTime, data);
            _movieRecording_TotalBytes_Written += data.Length;
        }
        
        public void WriteIRFrameOfData(DateTime frameDateTime, byte[] data)
        {
            switch (_compressionScheme)
            {
                case CompressionScheme.None:
                // Both schemes use NoCompressionEncoder and keep no state between frames in this
                // class.
                case CompressionScheme.Lossless_Fast:
                {
                    byte[] enc = NoCompressionEncoder.EncodeData(data);

                    _matroskaWriter.WriteFrameOfData(MatroskaWriter.DataType.IR, frameDateTime, enc);
                    _movieRecording_TotalBytes_Written += enc.Length;
                    return;
                    }
                case CompressionScheme.Lossless_HighCompression:
                {
                    // Raises the request once the interval is exceeded; the encoder reports
                    // through isKeyframe whether it actually wrote one.
                    if (_framesWithoutKey > _keyFrameInterval)
                    {
                        _makeKeyFrame = true;
                    }
                    bool isKeyframe = false;
                    byte[] enc = LosslessHighCompressionEncoder.EncodeData(data, ref _previousData, _makeKeyFrame, ref isKeyframe, _tree.GetTree(), StaticHuffmanTree.StandardTree, _dataFormatType, _numChunksToProccess);
                    // Only a reported keyframe clears the request and resets the count. The
                    // increment below then counts the keyframe itself, so the count is 1 right
                    // after it.
                    if (isKeyframe)
                    {
                        _makeKeyFrame = false;
                        _framesWithoutKey = 0;
                    }
                    _framesWithoutKey++;

                    _matroskaWriter.WriteFrameOfData(MatroskaWriter.DataType.IR, frameDateTime, enc);
                    _movieRecording_TotalBytes_Written += enc.Length;
                    return;
                    }
                default:
                {
                    // Any other scheme drops the frame without writing it or counting bytes.
                    return;
                }
            }
        }

        public void StopRecording(DateTime endTime)
        {
            _makeKeyFrame = false; // in case start recording is called again...
            IsRecording = false;
            _matroskaWriter.StopRecording(endTime);
        }

        public List<FRAME_MAP_ENTRY_RECORD> GetFrameMapEntries()
        {
            // Returns the list the writer exposes; this method makes no copy.
            return _matroskaWriter.FrameMapEntriesList;
        }

        public void WriteAttachmentsData(byte[] attachmentsData)
        {
            // Stop the recording if in progress.
            if (IsRecording)
            {
                // The recording is stopped first, with the current time as its end, before the
                // attachments are written. Their length is then added to the byte total.
                StopRecording(DateTime.Now);
            }
            _matroskaWriter.WriteAttachmentsData(attachmentsData);
            _movieRecording_TotalBytes_Written += attachmentsData.Length;
        }

        public void CloseMatroskaFile()
        {
            // Stop the recording if in progress.
            if(IsRecording)
            {
                // Uses the same stop-first order as WriteAttachmentsData before the file is
                // closed.
                StopRecording(DateTime.Now);
            }
            _matroskaWriter.CloseMatroskaFile();
        }

        /// <summary>
        /// Reset only by StartRecording, so it covers one run plus any attachments written after
        /// it.
        /// </summary>
        public long TotalBytes_Written { get { return _movieRecording_TotalBytes_Written; } }

    } // EOC
}
