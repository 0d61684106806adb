/*
 * Reads and edits Matroska (EBML) files. It checks the DocType and finds track numbers by codec
 * ID. It maps the IR track's blocks to timestamps and file positions, reads block payloads back
 * from those positions, and collects S_SELMETRA measurement blocks and attachments. It replaces
 * one attachment by rewriting the whole file. Navigation rests on two sibling scanners,
 * get_ChildElementIDandSize and get_ChildElement, which walk elements from a start offset to an
 * end offset, and on getSegmentSeekPosition, which turns a SeekHead entry into an absolute offset.
 * Each lookup helper seeks to its start offset before reading, so the reader's position need not
 * be restored between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Selmetra.Thermography.IRAccess.OAImageImplementation;

namespace Selmetra.Thermography.IRAccess
{
    public class MatroskaParser
    {
        /// <summary>
        /// saveAttachment copies in pieces of at most 10,000,000 bytes so that one ReadBytes call
        /// never allocates the whole remainder; 25,000,000 bytes are copied as 10M, 10M and 5M.
        /// </summary>
        private const Int64 _MAXIMUM_DATA_READ_CHUNK_LENGTH = 10000000;
        /// <summary>
        /// Shared UTF-8 encoder used to decode DocType, CodecID and attachment names and to encode
        /// string elements written by buildElement.
        /// </summary>
        private UTF8Encoding _encoding = new UTF8Encoding();
        public MatroskaParser() { }

        /// <summary>
        /// True only when the DocType equals "matroska" ignoring case, so "Matroska" passes and
        /// "webm" does not; any exception, such as a missing file or unreadable header, is
        /// swallowed and gives false.
        /// </summary>
        public bool isMatroskaFile(string fileName)
        {
            bool isMatroska = false;

            try
            {
                if(String.Compare(getDocType(fileName), "matroska", true) == 0)
                {
                    isMatroska = true;
                }
            }
            catch
            {
            }
            return(isMatroska);
        }


        private string getDocType(string fileName)
        {
            string docType = String.Empty;
            using(BinaryReader reader = openFile(fileName))
            {
                docType = get_EBML_DocType(reader, 0, reader.BaseStream.Length);
            }
            return(docType);
        }

        /// <summary>
        /// The EBML header is found by scanning top-level elements from offset 0; an empty string
        /// comes back when either the header or its DocType child is missing.
        /// </summary>
        private string get_EBML_DocType(BinaryReader reader, Int64 startPosition, Int64 endPosition)
        {
            // Read Header
            EBMLElement header = get_ChildElementIDandSize(reader, Matroska.IDNumbers.EBML, 0, reader.BaseStream.Length);
            if(header == null) {return(String.Empty);}
            // DocType is searched only inside the header's data range, and its bytes are decoded
            // as UTF-8.
            EBMLElement docType = this.get_ChildElement(reader, Matroska.IDNumbers.EBMLDocType, header.DataPosition, header.DataPosition + header.Size);
            if(docType == null) {return(String.Empty);}
            return(_encoding.GetString(docType.Data));
        }

        /// <summary>
        /// Returns null when the file has no V_SELMETRA track or no Segment; failures are logged
        /// and rethrown as a plain Exception carrying only the original message text.
        /// </summary>
        public FrameMapEntry[] getFrameMapEntries(string fileName)
        {
            FrameMapEntry[] frameMap = null;

            try
            {
                using(BinaryReader reader = openFile(fileName))
                {
                    frameMap = getFrameMapEntries(reader);
                }
            }
            catch(System.Exception ex)
            {
                Logger.writeMessage("Exception occurred in method MatroskaParser.getIRData: " + ex.Message);
                throw new System.Exception("Exception occurred in method MatroskaParser.getIRData: " + ex.Message);
            }
            return(frameMap);
        }

        /// <summary>
        /// Frame numbers are assigned in file order across all clusters, counting only blocks of
        /// the IR track, so the n-th matching block gets number n-1 whether it came from a
        /// SimpleBlock or a BlockGroup.
        /// </summary>
        private FrameMapEntry[] getFrameMapEntries(BinaryReader reader)
        {
            List<FrameMapEntry_Implementation> FrameMap = new List<FrameMapEntry_Implementation>();
            int frameNumber = 0;
            int trackNumber = getTrackNumber(reader, "V_SELMETRA");
            if(trackNumber == -1) {return(null);}
            // The Segment is found by scanning top-level elements from offset 0, which steps over
            // the EBML header by its size.
            EBMLElement segment = get_ChildElementIDandSize(reader, Matroska.IDNumbers.Segment, 0, reader.BaseStream.Length);   // Segment ref. 468
            if(segment == null) {return(null);}
            Int64 seekPosition = segment.DataPosition;
            Int64 endPosition = segment.DataPosition + segment.Size;
            // Each pass finds the next Cluster among the Segment's children, stepping over
            // SeekHead, Tracks and any other non-cluster element by its size.
            while(seekPosition <= endPosition)
            {
                EBMLElement cluster = get_ChildElementIDandSize(reader, Matroska.IDNumbers.Cluster, seekPosition, endPosition);
                if(cluster == null) {break;}
                // A cluster without a Timecode child ends the whole walk, not only this cluster.
                EBMLElement childElement = get_ChildElement(reader, Matroska.IDNumbers.TimeCode, cluster.DataPosition, cluster.DataPosition+cluster.Size);
                if(childElement == null) {break;}
                UInt32 timestamp = 0;
                // The cluster timecode is big-endian, so 0x03, 0xE8 gives 1000; with more than
                // four bytes only the low 32 bits remain.
                for(Int64 i=0; i<childElement.Size; i++)
                {
                    timestamp = (timestamp << 8) + childElement.Data[i];
                }
                Int64 clusterPosition = cluster.DataPosition;
                Int64 clusterEndPosition = cluster.DataPosition+cluster.Size;
                
                EBMLElement elementIDandSize = null;
                // get_NextElementIDandSize reads only the header and returns null for a zero ID or
                // zero size, so an empty element ends this cluster's scan.
                while(clusterPosition <= clusterEndPosition)
                {
                    elementIDandSize = this.get_NextElementIDandSize(ref reader, clusterPosition, clusterEndPosition);
                    if(elementIDandSize == null) {break;}
                    
                    //SimpleBlock's contain media data
                    if(elementIDandSize.ID == Matroska.IDNumbers.SimpleBlock) //SimpleBlock
                    {
                        // ReadElementData reads from the reader's current position, which is just
                        // after the header that get_NextElementIDandSize left it on; no other read
                        // may come between the two calls.
                        elementIDandSize.ReadElementData(ref reader, elementIDandSize.Size);
                        SimpleBlock simpleBlock = new SimpleBlock(elementIDandSize.Data);
                        if(simpleBlock.TrackNumber == trackNumber)
                        {
                            // Cluster timecode 1000 plus block timecode 40 gives 1040. IdPosition
                            // is stored so getIRData(reader, position) can later reread this same
                            // element.
                            FrameMapEntry_Implementation frameMapEntry = new FrameMapEntry_Implementation(
                                        (int)timestamp + simpleBlock.Timecode_ms,
                                                                                       frameNumber,
                                                                                       elementIDandSize.IdPosition,
                                                                                       simpleBlock.Data[0]);
                            FrameMap.Add(frameMapEntry);
                            frameNumber++;
                        }
                    }
                    // For a BlockGroup the Block child (0xA1) is read with its data, and the entry
                    // stores the Block's own ID position, so getIRData later sees ID 0xA1 at that
                    // offset.
                    if(elementIDandSize.ID == 0xA0) // BlockGroup
                    {
                        EBMLElement childBlock = this.get_ChildElement(reader, 0xA1, elementIDandSize.DataPosition, elementIDandSize.DataPosition + elementIDandSize.Size);
                        if(childBlock != null)
                        {
                            Block block = new Block(childBlock.Data);
                            if(block.TrackNumber == trackNumber)
                            {
                                FrameMapEntry_Implementation frameMapEntry = new FrameMapEntry_Implementation(
                                        (int)timestamp + block.Timecode_ms,
                                        frameNumber,
                                        childBlock.IdPosition,
                                        block.Data[0]);
                                FrameMap.Add(frameMapEntry);
                                frameNumber++;
                            }
                        }
                    }
                    // Steps to the next sibling; once this reaches the cluster end,
                    // get_NextElementIDandSize returns null and the loop breaks.
                    clusterPosition = elementIDandSize.DataPosition + elementIDandSize.Size;
                }  // End of while(clusterPosition < clusterEndPosition)
                seekPosition = cluster.DataPosition + cluster.Size;
            }
            // An IR track that has no matching blocks yields an empty array, not null.
            return (FrameMap.ToArray());
        }

        /// <summary>
        /// Opens the file for every call; when reading many frames, the BinaryReader overload
        /// avoids reopening it each time.
        /// </summary>
        public byte[] getIRData(string fileName, Int64 position)
        {
            byte[] data = null;
            
            try
            {
                using(BinaryReader reader = openFile(fileName))
                {
                    data = getIRData(reader, position);
                }
            }
            catch(System.Exception ex)
            {
                Logger.writeMessage("Exception occurred in method MatroskaParser.getIRData: " + ex.Message);
                throw new System.Exception("Exception occurred in method MatroskaParser.getIRData: " + ex.Message);
            }
            return(data);
        }

        /// <summary>
        /// position must be an element ID offset as stored in a frame map entry. The element there
        /// is read and parsed as a SimpleBlock or Block, and the payload after the 4-byte block
        /// header is returned. Offsets at or past the end of the stream, or elements of any other
        /// ID, give null.
        /// </summary>
        public byte[] getIRData(BinaryReader reader, Int64 position)
        {
            byte[] data = null;
            
            try
            {
                if(position < reader.BaseStream.Length)
                {
                    reader.BaseStream.Seek(position, SeekOrigin.Begin);
                    EBMLElement elementIDandSize = new EBMLElement();
                    elementIDandSize.ReadElement(ref reader, true);
                    if(elementIDandSize.ID == Matroska.IDNumbers.SimpleBlock)  // SimpleBlock 
                    {
                        SimpleBlock simpleBlock = new SimpleBlock(elementIDandSize.Data);
                        data = simpleBlock.Data;
                    }
                    if(elementIDandSize.ID == 0xA1)   // Block
                    {
                        Block block = new Block(elementIDandSize.Data);
                        data = block.Data;
                    }
                }
            }
            catch(System.Exception ex)
            {
                Logger.writeMessage("Exception occurred in method MatroskaParser.getIRData: " + ex.Message);
                throw new System.Exception("Exception occurred in method MatroskaParser.getIRData: " + ex.Message);
            }
            return(data);
        }

        /// <summary>
        /// Always returns three keys with boxed int values, each -1 when no track has that codec;
        /// each lookup rescans from the SeekHead.
        /// </summary>
        public Dictionary<string, object> getTrackNumbers(string fileName)
        {
            Dictionary<string, object> trackNumbers = new Dictionary<string, object>();
            int vlTrackNumber = -1;
            int audioTrackNumber = -1;
            int irTrackNumber = -1;

            try
            {
                using(BinaryReader reader = openFile(fileName))
                {
                    vlTrackNumber = getTrackNumber(reader, "V_MPEG4");
                    audioTrackNumber = getTrackNumber(reader, "A_PCM");
                    irTrackNumber = getTrackNumber(reader, "V_SELMETRA");

                    trackNumbers.Add("VLTrackNumber", vlTrackNumber);
                    trackNumbers.Add("AudioTrackNumber", audioTrackNumber);
                    trackNumbers.Add("IRTrackNumber", irTrackNumber);
                }
            }
            catch(System.Exception ex)
            {
                Logger.writeMessage("Exception occurred in method MatroskaParser.getIRData: " + ex.Message);
                throw new System.Exception("Exception occurred in method MatroskaParser.getIRData: " + ex.Message);
            }
            return(trackNumbers);
        }

        /// <summary>
        /// Returns the number of the first TrackEntry whose CodecID begins with searchCodecID, or
        /// -1 when Tracks, a TrackEntry, its CodecID or its TrackNumber is missing.
        /// </summary>
        private int getTrackNumber(BinaryReader reader, string searchCodecID)
        {
            int trackNumber = -1;
            // Tracks is located through the SeekHead entry rather than by scanning the Segment.
            Int64 seekPosition = this.getSegmentSeekPosition(reader, Matroska.IDNumbers.Tracks);  // Track Byte ID
            EBMLElement tracks = this.get_ChildElementIDandSize(reader, Matroska.IDNumbers.Tracks, seekPosition, reader.BaseStream.Length);  // Track
            if(tracks == null) {return(-1);}
            bool foundTrackNumber = false;
            Int64 trackPosition = tracks.DataPosition;
            Int64 tracksEndPosition = tracks.DataPosition + tracks.Size;
            while(!foundTrackNumber)
            {
                EBMLElement aTrack = this.get_ChildElementIDandSize(reader, Matroska.IDNumbers.TrackEntry, trackPosition, tracksEndPosition);  // TrackEntry
                if(aTrack == null) {return(-1);}
                EBMLElement child = this.get_ChildElement(reader, Matroska.IDNumbers.CodecID, aTrack.DataPosition, aTrack.DataPosition + aTrack.Size);  // CodecID
                // A TrackEntry with no CodecID stops the search with -1 instead of moving on to
                // the next entry.
                if(child == null) {return(-1);}
                // Prefix match ignoring case over searchCodecID's length, so a CodecID of
                // "V_MPEG4/ISO/AVC" matches "V_MPEG4", while "V_MPEG" does not.
                if(String.Compare(_encoding.GetString(child.Data), 0, searchCodecID, 0, searchCodecID.Length, true) == 0)
                {
                    EBMLElement aChild = this.get_ChildElement(reader, Matroska.IDNumbers.TrackNumber, aTrack.DataPosition, aTrack.DataPosition + aTrack.Size);  // TrackNumber
                    if(aChild == null) {return(-1);}
                    // Only the first byte of the TrackNumber data is used, so a single byte 0x02
                    // gives 2.
                    trackNumber = aChild.Data[0];
                    foundTrackNumber = true;
                }
                else
                {
                    // Moves past this TrackEntry; the loop ends only on a match or when no further
                    // TrackEntry is found.
                    trackPosition = aTrack.DataPosition + aTrack.Size;
                }
            }
            return(trackNumber);
        }

        /// <summary>
        /// Returns null when there is no S_SELMETRA track or no Segment; failures are logged and
        /// rethrown with the original message text.
        /// </summary>
        public Dictionary<UInt32, byte[]> getFWCSMeterMeasurements(string fileName)
        {
            Dictionary<UInt32, byte[]> measurements = null;

            try
            {
                using(BinaryReader reader = openFile(fileName))
                {
                    measurements = getflukeWirelessMeterMeasurements(reader);
                }
            }
            catch(System.Exception ex)
            {
                Logger.writeMessage("Exception occurred in method MatroskaParser.getFWCSMeterMeasurements: " + ex.Message);
                throw new System.Exception("Exception occurred in method MatroskaParser.getFWCSMeterMeasurements: " + ex.Message);
            }
            return(measurements);
        }

        /// <summary>
        /// Walks clusters exactly as getFrameMapEntries does but keys each S_SELMETRA payload by
        /// its absolute timestamp. Two blocks at the same time, for example both at 1040 ms, make
        /// Dictionary.Add throw.
        /// </summary>
        private Dictionary<UInt32, byte[]> getflukeWirelessMeterMeasurements(BinaryReader reader)
        {
            Dictionary<UInt32, byte[]> measurements = new Dictionary<uint, byte[]>();
            int trackNumber = getTrackNumber(reader, "S_SELMETRA");
            if(trackNumber == -1) {return(null);}
            EBMLElement segment = get_ChildElementIDandSize(reader, Matroska.IDNumbers.Segment, 0, reader.BaseStream.Length);   // Segment ref. 468
            if(segment == null) {return(null);}
            Int64 seekPosition = segment.DataPosition;
            Int64 endPosition = segment.DataPosition + segment.Size;
            while(seekPosition <= endPosition)
            {
                EBMLElement cluster = get_ChildElementIDandSize(reader, Matroska.IDNumbers.Cluster, seekPosition, endPosition);
                if(cluster == null) {break;}
                EBMLElement childElement = get_ChildElement(reader, Matroska.IDNumbers.TimeCode, cluster.DataPosition, cluster.DataPosition+cluster.Size);
                if(childElement == null) {break;}
                UInt32 timestamp = 0;
                for(Int64 i=0; i<childElement.Size; i++)
                {
                    timestamp = (timestamp << 8) + childElement.Data[i];
                }
                Int64 clusterPosition = cluster.DataPosition;
                Int64 clusterEndPosition = cluster.DataPosition+cluster.Size;
                EBMLElement elementIDandSize = null;
                while(clusterPosition <= clusterEndPosition)
                {
                    elementIDandSize = this.get_NextElementIDandSize(ref reader, clusterPosition, clusterEndPosition);
                    if(elementIDandSize == null) {break;}
                    if(elementIDandSize.ID == Matroska.IDNumbers.SimpleBlock) //SimpleBlock
                    {
                        elementIDandSize.ReadElementData(ref reader, elementIDandSize.Size);
                        SimpleBlock simpleBlock = new SimpleBlock(elementIDandSize.Data);
                        if (simpleBlock.TrackNumber == trackNumber)
                        {
                            // Cluster timecode 2000 plus block timecode 250 gives key 2250, summed
                            // as UInt32.
                            UInt32 ts = (UInt32)timestamp + (UInt32)simpleBlock.Timecode_ms;
                            measurements.Add(ts, simpleBlock.Data);
                        }
                    }
                    if(elementIDandSize.ID == 0xA0) // BlockGroup
                    {
                        EBMLElement childBlock = this.get_ChildElement(reader, 0xA1, elementIDandSize.DataPosition, elementIDandSize.DataPosition + elementIDandSize.Size);
                        if(childBlock != null)
                        {
                            Block block = new Block(childBlock.Data);
                            if(block.TrackNumber == trackNumber)
                            {
                                UInt32 ts = (UInt32)timestamp + (UInt32)block.Timecode_ms;
                                measurements.Add(ts, block.Data);
                            }
                        }
                    }
                    clusterPosition = elementIDandSize.DataPosition + elementIDandSize.Size;
                }  // End of while(clusterPosition < clusterEndPosition)
                seekPosition = cluster.DataPosition + cluster.Size;
            }
            return(measurements);
        }

        /// <summary>
        /// Any exception is swallowed and gives null, as does a file without an Attachments
        /// element.
        /// </summary>
        public Dictionary<string, object> getAttachments(string fileName)
        {
            Dictionary<string, object> attachments = null;

            try
            {
                using(BinaryReader reader = openFile(fileName))
                {
                    attachments = getAttachments(reader);
                }
            }
            catch
            {
            }
            return(attachments);
        }

        /// <summary>
        /// Maps attachment file name to its FileData bytes boxed as object. An AttachedFile lacking
        /// a FileName or FileData is skipped. A repeated name makes Add throw, which the public
        /// wrapper swallows.
        /// </summary>
        private Dictionary<string, object> getAttachments(BinaryReader reader)
        {
            Dictionary<string, object> attachments = new Dictionary<string, object>();
            Int64 seekPosition = getSegmentSeekPosition(reader, Matroska.IDNumbers.Attachments);
            EBMLElement attachmentsElement = get_ChildElementIDandSize(reader, Matroska.IDNumbers.Attachments, seekPosition, reader.BaseStream.Length);  // Attachments
            if(attachmentsElement == null) {return(null);}
            bool foundAll = false;
            Int64 position = attachmentsElement.DataPosition;
            Int64 endPosition = attachmentsElement.DataPosition + attachmentsElement.Size;
            while(!foundAll)
            {
                EBMLElement attachedFile = get_ChildElementIDandSize(reader, Matroska.IDNumbers.AttachedFile, position, endPosition);  // AttachedFile
                if(attachedFile == null) {break;}
                EBMLElement fileNameElement = get_ChildElement(reader, Matroska.IDNumbers.AttachedFileName, attachedFile.DataPosition, attachedFile.DataPosition + attachedFile.Size);  // FileName
                if(fileNameElement != null)
                {
                    string fileName = _encoding.GetString(fileNameElement.Data);
                    EBMLElement contents = get_ChildElement(reader, Matroska.IDNumbers.AttachedFileData, attachedFile.DataPosition, attachedFile.DataPosition + attachedFile.Size);  // FileData
                    if(contents != null)
                    {
                        attachments.Add(fileName, contents.Data);
                    }
                }
                // Advances past this AttachedFile; the loop ends when no further AttachedFile is
                // found in the Attachments range.
                position = attachedFile.DataPosition + attachedFile.Size;
            }
            return(attachments);
        }

        /// <summary>
        /// Writes a copy of the source in which the AttachedFile with the given name is replaced by
        /// one built from the new data. The copy is made in five stretches: bytes before the
        /// Segment size field, a new Segment size, bytes up to the Attachments size field, a new
        /// Attachments size, bytes up to the old AttachedFile, then the new AttachedFile and
        /// everything after the old one. Returns false when the name is not found or any step
        /// throws.
        /// </summary>
        public bool saveAttachment(string sourceFileName, string newFileName, string attachedFileName, string mimeType, string description, byte[] newAttachmentData)
        {
            bool success = false;
            EBMLElement segmentElement = null, attachmentsElement = null, attachedFileElement = null;
            UInt32 originalAttachedDataSize = 0, fileSizeOffsetFromStartOfOriginalAttachment = 0;

            try
            {
                using(BinaryReader reader = openFile(sourceFileName))
                {
                    // Get the positions of the segment, the Attachments and the attached file
                    if(!this.getAttachmentPositions(reader, attachedFileName, ref segmentElement, ref attachmentsElement, ref attachedFileElement))
                    {
                        return(false);
                    }
                    // Get all the information
                    originalAttachedDataSize = (UInt32)(attachedFileElement.DataPosition + attachedFileElement.Size - attachedFileElement.IdPosition);
                    fileSizeOffsetFromStartOfOriginalAttachment = (UInt32)(attachedFileElement.DataPosition + attachedFileElement.Size);

                    string newAttachFileName = newFileName;
                    // When writing over the source, output goes to "<name>_new<ext>-tmp" in the
                    // same folder, since the source is still open for reading; scan.mkv becomes
                    // scan_new.mkv-tmp.
                    if (System.IO.Path.GetFullPath(sourceFileName).Equals(System.IO.Path.GetFullPath(newFileName)))
                    {
                        newAttachFileName = System.IO.Path.GetDirectoryName(newFileName) + System.IO.Path.DirectorySeparatorChar + 
                        System.IO.Path.GetFileNameWithoutExtension(newFileName) + "_new" + System.IO.Path.GetExtension(newFileName) + "-tmp";
                    }

                    // Save File with the attached file replaced by the new one
                    byte[] attachedFileBytes = buildAttachedFile(attachedFileName, mimeType, description, newAttachmentData);

                    // FileMode.Create truncates any existing file at that path.
                    using(BinaryWriter writer = new BinaryWriter(File.Open(newAttachFileName, FileMode.Create)))
                    {
                        byte[] bytes = null;
                        reader.BaseStream.Seek(0, SeekOrigin.Begin);
                        // Everything before the Segment's size field, the EBML header and the
                        // Segment ID, is copied unchanged.
                        Int64 bytesToRead = segmentElement.SizePosition;
                        if(bytesToRead > 0)
                        {
                            bytes = reader.ReadBytes((int)bytesToRead);
                            writer.Write(bytes);
                        }
                        // Segment size changes by the difference between the new and old
                        // AttachedFile lengths: 1,000,000 minus 1000 plus 1500 gives 1,000,500.
                        bytes = EBMLElement.buildSizeField((UInt32)(((Int64)segmentElement.Size - (Int64)originalAttachedDataSize) + attachedFileBytes.Length));
                        writer.Write(bytes);
                        // Seeking to DataPosition skips the old size field, which was just
                        // replaced.
                        reader.BaseStream.Seek(segmentElement.DataPosition, SeekOrigin.Begin);
                        // Copies the Segment's data up to the Attachments size field, which
                        // includes the Attachments ID.
                        bytesToRead = attachmentsElement.SizePosition - segmentElement.DataPosition;
                        while(bytesToRead > 0)
                        {
                            Int64 bytesToReadInChunk = bytesToRead;
                            if(bytesToReadInChunk > _MAXIMUM_DATA_READ_CHUNK_LENGTH)
                            {
                                bytesToReadInChunk = _MAXIMUM_DATA_READ_CHUNK_LENGTH;
                            }
                            bytes = reader.ReadBytes((int)bytesToReadInChunk);
                            writer.Write(bytes);
                            // Decrements by the count ReadBytes actually returned, which can be
                            // less than requested.
                            bytesToRead -= bytes.Length;
                        }
                        // The Attachments size is adjusted by the same difference as the
                        // Segment's.
                        bytes = EBMLElement.buildSizeField((UInt32)(((Int64)attachmentsElement.Size - (Int64)originalAttachedDataSize) + attachedFileBytes.Length));
                        writer.Write(bytes);
                        reader.BaseStream.Seek(attachmentsElement.DataPosition, SeekOrigin.Begin);
                        // Copies the attachments that come before the one being replaced.
                        bytesToRead = attachedFileElement.IdPosition - attachmentsElement.DataPosition;
                        while(bytesToRead > 0)
                        {
                            Int64 bytesToReadInChunk = bytesToRead;
                            if(bytesToReadInChunk > _MAXIMUM_DATA_READ_CHUNK_LENGTH)
                            {
                                bytesToReadInChunk = _MAXIMUM_DATA_READ_CHUNK_LENGTH;
                            }
                            bytes = reader.ReadBytes((int)bytesToReadInChunk);
                            writer.Write(bytes);
                            bytesToRead -= bytes.Length;
                        }
                        // The new AttachedFile goes where the old one started.
                        writer.Write(attachedFileBytes);
                        // Copies from the first byte after the old AttachedFile to the end of the
                        // file, including any elements after the Segment.
                        reader.BaseStream.Seek(fileSizeOffsetFromStartOfOriginalAttachment, SeekOrigin.Begin);
                        bytesToRead = reader.BaseStream.Length - fileSizeOffsetFromStartOfOriginalAttachment;
                        while(bytesToRead > 0)
                        {
                            Int64 bytesToReadInChunk = bytesToRead;
                            if(bytesToReadInChunk > _MAXIMUM_DATA_READ_CHUNK_LENGTH)
                            {
                                bytesToReadInChunk = _MAXIMUM_DATA_READ_CHUNK_LENGTH;
                            }
                            bytes = reader.ReadBytes((int)bytesToReadInChunk);
                            writer.Write(bytes);
                            bytesToRead -= bytes.Length;
                        }
                        writer.Close();
                    }
                    // The reader is closed before the copy-back, which deletes and replaces the
                    // source file.
                    reader.Close();
                    success = true;
                    if(newAttachFileName != newFileName)
                    {
                        try
                        {
                            // Only the temporary-path case needs the copy-back; any exception from
                            // it gives false.
                            success = this.CopyNewFileToOriginal(newAttachFileName, newFileName);
                        }
                        catch
                        {
                            success = false;
                        }
                    }
                }
            }
            catch(Exception)
            {
                success = false;
            }

            return(success);
        }

        /// <summary>
        /// Fills the three refs and returns true on the first AttachedFile whose FileName matches
        /// ignoring case. It returns false when the Segment, the SeekHead entry for Attachments,
        /// the Attachments element or a match is missing, and the refs may then be partly set.
        /// </summary>
        private bool getAttachmentPositions(BinaryReader reader, string attachedFileName, ref EBMLElement segmentElement, ref EBMLElement attachmentsElement, ref EBMLElement attachedFileElement)
        {
            segmentElement = get_ChildElementIDandSize(reader, Matroska.IDNumbers.Segment, 0, reader.BaseStream.Length);   // Segment ref. 468
            if(segmentElement == null) {return(false);}
            Int64 seekPosition = getSegmentSeekPosition(reader, Matroska.IDNumbers.Attachments);
            // getSegmentSeekPosition gives -1 when the SeekHead has no entry for Attachments.
            if(seekPosition <= 0) {return(false);}
            attachmentsElement = get_ChildElementIDandSize(reader, Matroska.IDNumbers.Attachments, seekPosition, reader.BaseStream.Length);  // Attachments
            if(attachmentsElement == null) {return(false);}
            bool foundAll = false;
            Int64 position = attachmentsElement.DataPosition;
            Int64 endPosition = attachmentsElement.DataPosition + attachmentsElement.Size;
            while(!foundAll)
            {
                attachedFileElement = get_ChildElementIDandSize(reader, Matroska.IDNumbers.AttachedFile, position, endPosition);  // AttachedFile
                if(attachedFileElement == null) {return(false);}
                EBMLElement fileName = get_ChildElement(reader, Matroska.IDNumbers.AttachedFileName, attachedFileElement.DataPosition, attachedFileElement.DataPosition + attachedFileElement.Size);  // FileName
                if(fileName != null)
                {
                    if(String.Compare(_encoding.GetString(fileName.Data), attachedFileName, true) == 0)
                    {
                        return(true);
                    }
                }
                position = attachedFileElement.DataPosition + attachedFileElement.Size;
            }
            return(false);
        }

        /// <summary>
        /// Saves the original as "&lt;name&gt;_save&lt;ext&gt;", deletes it, and copies the new
        /// file into its place. The backup and the new file are deleted only when every step
        /// succeeds. On an exception the original is restored from the backup if one exists, and
        /// false is returned.
        /// </summary>
        private bool CopyNewFileToOriginal(string newAttachFileName, string originalFileName)
        {
            bool success = false;
            string tmpFileName = System.IO.Path.GetDirectoryName(originalFileName) + System.IO.Path.DirectorySeparatorChar + 
                    System.IO.Path.GetFileNameWithoutExtension(originalFileName) + 
                    "_save" + System.IO.Path.GetExtension(originalFileName);
            try
            {
                File.Copy(originalFileName, tmpFileName, true);
                File.Delete(originalFileName);
                File.Copy(newAttachFileName, originalFileName);
                File.Delete(tmpFileName);
                File.Delete(newAttachFileName);
                success = true;
            }
            catch(System.Exception)
            {
                if (File.Exists(tmpFileName))
                {
                    File.Copy(tmpFileName, originalFileName, true);
                }
            }
            return(success);
        }

        /// <summary>
        /// Builds a complete AttachedFile element (0x61A7, the Matroska AttachedFile ID) whose
        /// children are, in order, FileName, MimeType, FileData, FileUID and FileDescription. Each
        /// offset is a running sum of the pieces built so far, used to size the final buffer.
        /// </summary>
        public byte[] buildAttachedFile(string attachedFileName, string mimeType, string description, byte[] attachmentData)
        {
            int offset = 0;

            // build FileName
            byte[] fileTypeBytes = buildElement(Matroska.IDNumbers.AttachedFileName, attachedFileName);
            int fileTypeOffset = offset + fileTypeBytes.Length;

            // build MimeType
            byte[] mimeTypeBytes = buildElement(Matroska.IDNumbers.AttachedFileMimeType, mimeType);
            int mimeTypeOffset = fileTypeOffset + mimeTypeBytes.Length;

            // build FileData
            byte[] fileContentBytes = buildElement(Matroska.IDNumbers.AttachedFileData, attachmentData);
            int fileContentOffset = mimeTypeOffset + fileContentBytes.Length;

            // build FileUID
            byte[] fileUIDBytes = null;
            // The FileUID is the 16 bytes of a new Guid, so every call produces a different
            // element even for identical input.
            Guid identifierGUID = Guid.NewGuid();
            fileUIDBytes = identifierGUID.ToByteArray();
            byte[] identifierBytes = buildElement(Matroska.IDNumbers.AttachedFileUID, fileUIDBytes);
            int identifierOffset = fileContentOffset + identifierBytes.Length;

            // build FileDscription
            byte[] descriptionBytes = buildElement(Matroska.IDNumbers.AttachedFileDescription, description);
            // fileUIDBytes is reused as the concatenation buffer, sized to the sum of all five
            // child elements.
            fileUIDBytes = new byte[identifierOffset + descriptionBytes.Length];

            // concatenate bytes
            int bytesOffset = 0;
            System.Buffer.BlockCopy(fileTypeBytes, 0, fileUIDBytes, bytesOffset, fileTypeBytes.Length);
            bytesOffset += fileTypeBytes.Length;
            System.Buffer.BlockCopy(mimeTypeBytes, 0, fileUIDBytes, bytesOffset, mimeTypeBytes.Length);
            bytesOffset += mimeTypeBytes.Length;
            System.Buffer.BlockCopy(fileContentBytes, 0, fileUIDBytes, bytesOffset, fileContentBytes.Length);
            bytesOffset += fileContentBytes.Length;
            System.Buffer.BlockCopy(identifierBytes, 0, fileUIDBytes, bytesOffset, identifierBytes.Length);
            bytesOffset += identifierBytes.Length;
            System.Buffer.BlockCopy(descriptionBytes, 0, fileUIDBytes, bytesOffset, descriptionBytes.Length);

            // return the fully constructed element
            return(buildElement(0x61A7, fileUIDBytes));
        }

        /// <summary>
        /// Returns the absolute offset of the element whose ID matches searchID, read from the
        /// first SeekHead in the Segment, or -1 when the Segment, SeekHead, a Seek entry, its
        /// SeekID or its SeekPosition is missing.
        /// </summary>
        private Int64 getSegmentSeekPosition(BinaryReader reader, Int64 searchID)
        {
            Int64 seekPosition = -1;
            EBMLElement segment = get_ChildElementIDandSize(reader, Matroska.IDNumbers.Segment, 0, reader.BaseStream.Length);   // Segment ref. 468
            if(segment == null) {return(-1);}
            EBMLElement seekHead = get_ChildElementIDandSize(reader, Matroska.IDNumbers.SeekHead, segment.DataPosition, segment.DataPosition+segment.Size);   // SeekHead ref. 468
            if(seekHead == null) {return(-1);}
            bool foundTime = false;
            Int64 position = seekHead.DataPosition;
            Int64 endPosition = seekHead.DataPosition + seekHead.Size;
            while(!foundTime)
            {
                EBMLElement seek = get_ChildElementIDandSize(reader, Matroska.IDNumbers.Seek, position, endPosition);   // Seek
                if(seek == null) {return(-1);}
                // 0x53AB is the Matroska SeekID element and 0x53AC, used below, is SeekPosition.
                EBMLElement seekID = get_ChildElement(reader, 0x53AB, seek.DataPosition, seek.DataPosition + seek.Size);  // SeekID
                if(seekID == null) {return(-1);}
                Int64 id = 0;
                // SeekID bytes are big-endian: 0x15, 0x49, 0xA9, 0x66 give 0x1549A966.
                for(int i=0; i<seekID.Data.Length; i++)
                {
                    id = (id << 8) + seekID.Data[i];
                }
                if(id == searchID)
                {
                    EBMLElement seekPosData = get_ChildElement(reader, 0x53AC, seek.DataPosition, seek.DataPosition + seek.Size);   // SeekPosition
                    if(seekPosData == null) {return(-1);}
                    seekPosition = 0;
                    for(int i=0; i<seekPosData.Data.Length; i++)
                    {
                        seekPosition = (seekPosition << 8) + seekPosData.Data[i];
                    }
                    // SeekPosition is relative to the start of the Segment's data: a value of 4096
                    // with DataPosition 52 gives 4148.
                    seekPosition += segment.DataPosition;
                    foundTime = true;
                }
                else
                {
                    position = seek.DataPosition+seek.Size;
                }
            }
            return(seekPosition);
        }

        /// <summary>
        /// Reads only the header of the element at startPosition and leaves the reader just after
        /// it, so the caller can read the body next. Returns null at or past endPosition or the
        /// stream end, or for a zero ID or zero size.
        /// </summary>
        private EBMLElement get_NextElementIDandSize(ref BinaryReader reader, Int64 startPosition, Int64 endPosition)
        {
            if(startPosition >= endPosition || startPosition >= reader.BaseStream.Length) {return(null);}
            reader.BaseStream.Seek(startPosition, SeekOrigin.Begin);    // EBML
            EBMLElement elementIDandSize = new EBMLElement();
            elementIDandSize.ReadElementIDandSize(ref reader);
            if(elementIDandSize.ID == 0 || elementIDandSize.Size == 0) {return(null);}
            return(elementIDandSize);
        }

        /// <summary>
        /// Scans siblings from startPosition and returns the first element with searchID, data
        /// read. A zero ID or zero size ends the scan with null, even if a match lies beyond it. So
        /// does a size that would not move the position forward, which keeps malformed sizes from
        /// looping.
        /// </summary>
        private EBMLElement get_ChildElement(BinaryReader reader, Int64 searchID, Int64 startPosition, Int64 endPosition)
        {
            while(true)
            {
                if(startPosition >= endPosition || startPosition >= reader.BaseStream.Length) {return(null);}
                reader.BaseStream.Seek(startPosition, SeekOrigin.Begin);    // EBML
                EBMLElement elementIDandSize = new EBMLElement();
                elementIDandSize.ReadElementIDandSize(ref reader);
                if(elementIDandSize.ID == 0 || elementIDandSize.Size == 0) {return(null);}
                if(elementIDandSize.ID == searchID)
                {
                    elementIDandSize.ReadElementData(ref reader, elementIDandSize.Size);
                    return(elementIDandSize);
                }
                Int64 nextPosition = elementIDandSize.DataPosition + elementIDandSize.Size;
                if(nextPosition <= startPosition) {return(null);}
                startPosition = nextPosition;
            }
        }

        /// <summary>
        /// Same sibling scan as get_ChildElement but returns only the header. Large containers such
        /// as Segment, Cluster and Attachments are therefore located without reading their
        /// contents.
        /// </summary>
        private EBMLElement get_ChildElementIDandSize(BinaryReader reader, Int64 searchID, Int64 startPosition, Int64 endPosition)
        {
            while(true)
            {
                if(startPosition >= endPosition || startPosition >= reader.BaseStream.Length) {return(null);}
                reader.BaseStream.Seek(startPosition, SeekOrigin.Begin);    // EBML
                EBMLElement elementIDandSize = new EBMLElement();
                elementIDandSize.ReadElementIDandSize(ref reader);
                if(elementIDandSize.ID == 0 || elementIDandSize.Size == 0) {return(null);}
                if(elementIDandSize.ID == searchID) 
                {
                    return(elementIDandSize);
                }
                Int64 nextPosition = elementIDandSize.DataPosition + elementIDandSize.Size;
                if(nextPosition <= startPosition) {return(null);}
                startPosition = nextPosition;
            }
        }

        /// <summary>
        /// The string is encoded as UTF-8 without a terminator.
        /// </summary>
        private byte[] buildElement(int intID, string strData)
        {
            byte[] byteData = _encoding.GetBytes(strData);
            return(buildElement(intID, byteData));
        }

        /// <summary>
        /// Lays out an element as ID bytes, then the size field from EBMLElement.buildSizeField,
        /// then the data.
        /// </summary>
        private byte[] buildElement(int intID, byte[] data)
        {
            byte[] buffer = null;
            byte[] intIDBytes = getIDAsBytes(intID);
            byte[] dataSize = EBMLElement.buildSizeField((UInt32)data.Length);
            buffer = new byte[intIDBytes.Length + dataSize.Length + data.Length];
            System.Buffer.BlockCopy(intIDBytes, 0, buffer, 0, intIDBytes.Length);
            System.Buffer.BlockCopy(dataSize, 0, buffer, intIDBytes.Length, dataSize.Length);
            System.Buffer.BlockCopy(data, 0, buffer, intIDBytes.Length + dataSize.Length, data.Length);
            return(buffer);
        }

        /// <summary>
        /// Gives the shortest big-endian byte form of the ID. For 0x61A7 the loop stops at i=2
        /// because 0x61A7 &gt;&gt; 16 is zero, yielding 0x61, 0xA7. A four-byte ID leaves i at 4,
        /// and an ID of zero gives an empty array.
        /// </summary>
        private byte[] getIDAsBytes(int intID)
        {
            int i = 0;
            for(i=0; i<4; i++)
            {
                if((intID >> (i * 8)) == 0) {break;}
            }
            byte[] idData = new byte[i];
            for(int j=0; j<i; j++)
            {
                byte data = (byte)((intID >> (j * 8)) & 0xff);
                idData[(i - j) - 1] = data;
            }
            return(idData);
        }

        /// <summary>
        /// Copies the first size bytes into a new MemoryStream rewound to 0; the returned reader
        /// owns that stream.
        /// </summary>
        protected BinaryReader getBinaryReader(byte[] bytes, Int64 size)
        {
            MemoryStream memStream = new MemoryStream();
            memStream.Write(bytes, 0, (int)size);
            memStream.Seek(0, SeekOrigin.Begin);
            return(new BinaryReader(memStream));
        }

        /// <summary>
        /// Opens read-only with FileShare.ReadWrite, so other handles may keep the file open for
        /// writing. The caller owns and disposes the reader, and failures are logged and rethrown
        /// with the message text only.
        /// </summary>
        protected BinaryReader openFile(string fileName)
        {
            try
            {
                return(new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)));
            }
            catch(System.Exception ex)
            {
                Logger.writeMessage("Exception occurred in method MatroskaParser.openFile: " + ex.Message);
                throw new System.Exception("Exception occurred in method MatroskaParser.openFile: " + ex.Message);
            }
        }
    }  // End of public class MatroskaParser
}
